using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dravidor.Messaging.Abstractions;
using Dravidor.Messaging.Contracts;
using Dravidor.Messaging.Domain;
using Dravidor.Results;
using Microsoft.EntityFrameworkCore;

namespace Dravidor.Messaging.Services;

public partial class ChatService
{
    public async Task<List<ChatChannelDto>> GetAccessibleChannelsAsync(int userId)
    {
        var isAdmin = _currentUser.IsAdmin;

        var memberChannelIds = await _db.ChatChannelMembers.AsNoTracking()
            .Where(m => m.UserId == userId).Select(m => m.ChannelId).ToListAsync();

        var channelIds = await _db.ChatChannels.AsNoTracking()
            .Where(c => (isAdmin && c.TeamId == null) || memberChannelIds.Contains(c.Id) || (c.IsPublic && !c.IsArchived))
            .Select(c => c.Id).ToListAsync();

        var dmChannelIds = await _db.ChatChannels.AsNoTracking()
            .Where(c => c.Type == "dm" && memberChannelIds.Contains(c.Id))
            .Select(c => c.Id).ToListAsync();
        var partnerMap = await DmPartnerMapAsync(dmChannelIds, userId);

        var result = await _db.ChatChannels.AsNoTracking()
            .Where(c => channelIds.Contains(c.Id) && (isAdmin || !c.IsArchived))
            .Select(c => new ChatChannelDto
            {
                Id = c.Id,
                Name = c.Name,
                Type = c.Type,
                TeamId = c.TeamId,
                Description = c.Description,
                CreatedBy = c.CreatedBy,
                CreatedAt = c.CreatedAt,
                LastMessageAt = c.LastMessageAt,
                IsArchived = c.IsArchived,
                DmPartnerId = null,
                RiskPanelId = c.RiskPanelId,
                InspectionPanelId = c.InspectionPanelId,
                GlobalTenantId = c.GlobalTenantId,
                LastMessage = c.Messages
                    .OrderByDescending(m => m.CreatedAt)
                    .Select(m => new ChatChannelLastMessage { Id = m.Id, Content = m.Content, MessageType = m.MessageType, CreatedAt = m.CreatedAt }).FirstOrDefault(),
                LastMessageSender = c.Messages
                    .OrderByDescending(m => m.CreatedAt)
                    .Join(_db.MessagingPeople, mg => mg.SenderId, u => u.Id, (mg, u) => u.FirstName + " " + u.LastName)
                    .FirstOrDefault(),
                LastReadAt = c.Members
                    .Where(mb => mb.UserId == userId)
                    .Select(mb => mb.LastReadAt).FirstOrDefault(),
                UnreadCount = c.Messages.Count(msg =>
                    msg.CreatedAt > c.Members
                        .Where(mb => mb.UserId == userId)
                        .Select(mb => mb.LastReadAt ?? DateTime.MinValue)
                        .FirstOrDefault()
                    && msg.SenderId != userId)
            })
            .ToListAsync();

        foreach (var ch in result)
        {
            if (ch.Type == "dm" && partnerMap.TryGetValue(ch.Id, out var partnerId))
                ch.DmPartnerId = partnerId;
        }
        return result.OrderByDescending(c => c.LastMessageAt ?? c.CreatedAt).ToList();
    }

    private async Task<Dictionary<int, int>> DmPartnerMapAsync(IEnumerable<int> dmChannelIds, int userId)
    {
        var ids = dmChannelIds.ToList();
        if (ids.Count == 0) return new();
        var rows = await _db.ChatChannelMembers.AsNoTracking()
            .Where(m => ids.Contains(m.ChannelId) && m.UserId != userId)
            .Select(m => new { m.ChannelId, m.UserId })
            .ToListAsync();
        return rows.GroupBy(r => r.ChannelId).ToDictionary(g => g.Key, g => g.First().UserId);
    }

    public async Task<Dictionary<int, (string Name, string? Title, string? AvatarUrl)>> GetUserInfoMapAsync(IEnumerable<int> userIds)
    {
        var ids = userIds.Distinct().ToList();
        return await _db.MessagingPeople.AsNoTracking()
            .Where(u => ids.Contains(u.Id))
            .Select(u => new { u.Id, u.FirstName, u.LastName, u.Title, u.AvatarUrl })
            .ToDictionaryAsync(u => u.Id, u => ((u.FirstName + " " + u.LastName).Trim(), u.Title, u.AvatarUrl));
    }

    public ChatMessageDto MapMessageDto(ChatMessage m, Dictionary<int, ChatSenderInfo> users)
    {
        users.TryGetValue(m.SenderId, out var u);
        return new ChatMessageDto
        {
            Id = m.Id,
            ChannelId = m.ChannelId,
            SenderId = m.SenderId,
            SenderName = u?.Name ?? "Bilinmeyen",
            Content = m.Content,
            MessageType = m.MessageType,
            AttachmentUrl = m.AttachmentUrl,
            AttachmentName = m.AttachmentName,
            ReplyToId = m.ReplyToId,
            SenderTitle = u?.Title,
            SenderAvatarUrl = u?.AvatarUrl,
            IsPinned = m.IsPinned,
            FileSize = m.FileSize,
            DurationMs = m.DurationMs,
            Reactions = ParseReactions(m),
            CreatedAt = m.CreatedAt,
            IsEdited = m.IsEdited,
            EditedAt = m.EditedAt
        };
    }

    public async Task<List<ChatMessageDto>> GetChannelMessagesAsync(int channelId, DateTime? before = null, int limit = 50)
    {
        var query = _db.ChatMessages.AsNoTracking().Where(m => m.ChannelId == channelId);
        if (before.HasValue) query = query.Where(m => m.CreatedAt < before.Value);

        var messages = await query.OrderByDescending(m => m.CreatedAt).Take(limit).OrderBy(m => m.CreatedAt).ToListAsync();
        if (messages.Count == 0) return new List<ChatMessageDto>();

        var senderIds = messages.Select(m => m.SenderId).Distinct().ToList();
        var users = await _db.MessagingPeople.AsNoTracking()
            .Where(u => senderIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => new ChatSenderInfo(u.FullName, u.AvatarUrl, u.Title));

        var replyIds = messages.Where(m => m.ReplyToId.HasValue).Select(m => m.ReplyToId!.Value).Distinct().ToList();
        var replies = await _db.ChatMessages.AsNoTracking()
            .Where(m => replyIds.Contains(m.Id))
            .ToDictionaryAsync(m => m.Id, m => m);

        var reads = await _db.ChatChannelMembers.AsNoTracking()
            .Where(m => m.ChannelId == channelId)
            .Select(m => new { m.UserId, m.LastReadAt })
            .ToListAsync();

        return messages.Select(m =>
        {
            var dto = MapMessageDto(m, users);
            dto.ReadBy = reads
                .Where(r => r.UserId != m.SenderId && r.LastReadAt.HasValue && r.LastReadAt.Value >= m.CreatedAt)
                .Select(r => r.UserId).ToList();
            dto.RecipientCount = reads.Count(r => r.UserId != m.SenderId);
            if (m.ReplyToId.HasValue && replies.TryGetValue(m.ReplyToId.Value, out var reply))
                dto.ReplyTo = MapMessageDto(reply, users);
            return dto;
        }).ToList();
    }

    public async Task<Result<ChatMessageDto>> EditMessageCheckedAsync(int messageId, string newContent)
    {
        var userId = _currentUser.UserId ?? 0;
        var msg = await _db.ChatMessages.FirstOrDefaultAsync(m => m.Id == messageId);
        if (msg == null) return Result<ChatMessageDto>.Fail("Mesaj bulunamadı", 404);
        if (msg.SenderId != userId) return Result<ChatMessageDto>.Fail("Sadece kendi mesajınızı düzenleyebilirsiniz", 403);

        msg.Content = newContent;
        msg.IsEdited = true;
        msg.EditedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync();

        var sender = await _db.MessagingPeople.AsNoTracking()
            .Where(u => u.Id == userId)
            .Select(u => new { u.FullName, u.AvatarUrl })
            .FirstOrDefaultAsync();
        var users = new Dictionary<int, ChatSenderInfo>();
        if (sender != null) users[msg.SenderId] = new ChatSenderInfo(sender.FullName, sender.AvatarUrl);

        return Result<ChatMessageDto>.Ok(MapMessageDto(msg, users));
    }

    public async Task<List<MessageReader>> GetMessageReaderDetailsAsync(int messageId)
    {
        var msg = await _db.ChatMessages.AsNoTracking()
            .Where(m => m.Id == messageId)
            .Select(m => new { m.ChannelId, m.SenderId, m.CreatedAt })
            .FirstOrDefaultAsync();
        if (msg == null) return new List<MessageReader>();

        var reads = await _db.ChatChannelMembers.AsNoTracking()
            .Where(m => m.ChannelId == msg.ChannelId && m.UserId != msg.SenderId)
            .Join(_db.MessagingPeople, m => m.UserId, u => u.Id, (m, u) => new { m.UserId, u.FullName, u.AvatarUrl, m.LastReadAt })
            .ToListAsync();

        return reads
            .Select(r => new MessageReader(r.UserId,
                r.FullName,
                r.AvatarUrl,
                r.LastReadAt.HasValue && r.LastReadAt.Value >= msg.CreatedAt ? r.LastReadAt : null))
            .OrderByDescending(r => r.ReadAt.HasValue)
            .ThenByDescending(r => r.ReadAt)
            .ThenBy(r => r.Name)
            .ToList();
    }

    public sealed partial record MessageReader;

    public async Task<Result<bool>> DeleteChannelAsync(int channelId)
    {
        var channel = await _db.ChatChannels.FirstOrDefaultAsync(c => c.Id == channelId);
        if (channel == null) return Result<bool>.Fail("Kanal bulunamadı", 404);

        var isAdmin = _currentUser.IsAdmin;
        if (!isAdmin)
        {
            var member = await _db.ChatChannelMembers.FirstOrDefaultAsync(m =>
                m.ChannelId == channelId && m.UserId == _currentUser.UserId);
            if (member == null || member.Role != "owner")
                return Result<bool>.Fail("Kanalı silme izniniz yok", 403);
        }

        if (channel.Type == "general")
            return Result<bool>.Fail("Genel kanal silinemez", 400);

        var members = await _db.ChatChannelMembers.Where(m => m.ChannelId == channelId).ToListAsync();
        if (members.Count > 0) _db.ChatChannelMembers.RemoveRange(members);

        var messages = await _db.ChatMessages.Where(m => m.ChannelId == channelId).ToListAsync();
        if (messages.Count > 0) _db.ChatMessages.RemoveRange(messages);

        _db.ChatChannels.Remove(channel);
        await _db.SaveChangesAsync();

        return Result<bool>.Ok(true);
    }

    public async Task<Result<bool>> AddChannelMemberAsync(int channelId, int userId, string? role = null)
    {
        var caller = _currentUser.UserId ?? 0;
        var channel = await _db.ChatChannels.AsNoTracking()
            .Where(c => c.Id == channelId)
            .Select(c => new { c.Type })
            .FirstOrDefaultAsync();
        if (channel == null || (!_currentUser.IsAdmin && !await HasChannelAccessAsync(channelId, caller)))
            return Result<bool>.Fail("Kanal bulunamadı", 404);
        if (channel.Type == "dm") return Result<bool>.Fail("Kişiyle sohbete üye eklenmez; yeni bir grup açın", 400);

        if (role != "member" && !_currentUser.IsAdmin)
        {
            var callerMember = await _db.ChatChannelMembers
                .Where(m => m.ChannelId == channelId && m.UserId == caller)
                .Select(m => m.Role)
                .FirstOrDefaultAsync();
            if (callerMember != "owner" && callerMember != "admin")
                role = "member";
        }

        var alreadyExists = await _db.ChatChannelMembers
            .AnyAsync(m => m.ChannelId == channelId && m.UserId == userId);
        if (alreadyExists)
            return Result<bool>.Fail("Kullanıcı zaten üye", 400);

        _db.ChatChannelMembers.Add(new ChatChannelMember
        {
            ChannelId = channelId,
            UserId = userId,
            Role = role
        });

        var user = await _db.MessagingPeople.AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == userId);
        var isExternalOrGuest = user?.UserType == "external" || user?.UserType == "guest";

        var actorId = _currentUser.UserId;
        var data = JsonSerializer.Serialize(new
        {
            kind = "member_added",
            added_by = actorId,
            targetUserId = userId,
            targetIsExternal = isExternalOrGuest
        });

        _db.ChatMessages.Add(new ChatMessage
        {
            ChannelId = channelId,
            SenderId = actorId ?? userId,
            Content = data,
            MessageType = "system"
        });
        await _db.SaveChangesAsync();
        return Result<bool>.Ok(true);
    }
}
