using Dravidor.Common.Data.Db;
using Dravidor.Common.Data.Pagination;
using Dravidor.Messaging.Abstractions;
using Dravidor.Messaging.Bases;
using Dravidor.Messaging.Contracts;
using Dravidor.Messaging.Domain;
using Dravidor.Results;
using Microsoft.EntityFrameworkCore;

namespace Dravidor.Messaging.Services;

public partial class ChatService
{
    internal async Task<Result<List<object>>> GetChannelMembersAsync(int channelId)
    {
        var userId = _currentUser.UserId ?? 0;
        var hasAccess = await HasChannelAccessAsync(channelId, userId);
        if (!hasAccess) return Result<List<object>>.Fail("Bu kanala erişiminiz yok", 403);

        var members = await _db.ChatChannelMembers
            .Where(m => m.ChannelId == channelId)
            .Join(_db.MessagingPeople, m => m.UserId, u => u.Id, (m, u) => new
            {
                UserId = m.UserId,
                Role = m.Role,
                FullName = (u.FirstName + " " + u.LastName).Trim(),
                AvatarUrl = u.AvatarUrl,
                Title = u.Title,
                UserType = u.UserType,
                Language = u.Language
            })
            .OrderByDescending(x => x.Role == "owner")
            .ThenBy(x => x.FullName)
            .ToListAsync();

        return Result<List<object>>.Ok(members.Cast<object>().ToList());
    }
    internal async Task<Result<List<ChatMessageDto>>> GetMessagesAsync(int channelId, DateTime? before, int limit)
    {
        var userId = _currentUser.UserId ?? 0;
        var hasAccess = await HasChannelAccessAsync(channelId, userId);
        if (!hasAccess) return Result<List<ChatMessageDto>>.Fail("Bu kanala erişiminiz yok", 403);

        var query = _db.ChatMessages.Where(m => m.ChannelId == channelId);
        if (before.HasValue) query = query.Where(m => m.CreatedAt < before.Value);

        var messages = await query.OrderByDescending(m => m.CreatedAt).Take(limit).ToListAsync();

        // Sender bilgilerini al
        var senderIds = messages.Select(m => m.SenderId).Distinct().ToList();
        var users = await _db.MessagingPeople.Where(u => senderIds.Contains(u.Id)).ToListAsync();
        var userMap = users.ToDictionary(u => u.Id, u => new ChatSenderInfo(u.FullName, u.AvatarUrl));

        // Reply bilgilerini al
        var replyIds = messages.Where(m => m.ReplyToId.HasValue).Select(m => m.ReplyToId!.Value).Distinct().ToList();
        var replies = replyIds.Count > 0
            ? await _db.ChatMessages.Where(m => replyIds.Contains(m.Id)).ToDictionaryAsync(m => m.Id)
            : new Dictionary<int, ChatMessage>();

        // Read bilgilerini al
        var reads = await _db.ChatChannelMembers
            .Where(cm => cm.ChannelId == channelId)
            .Select(cm => new { cm.UserId, cm.LastReadAt })
            .ToListAsync();

        var result = messages.Select(m =>
        {
            ChatSenderInfo? sender = userMap.TryGetValue(m.SenderId, out var u) ? u : null;
            ChatReplyInfo? reply = null;
            if (m.ReplyToId.HasValue && replies.TryGetValue(m.ReplyToId.Value, out var rm))
            {
                var rSender = userMap.TryGetValue(rm.SenderId, out var ru) ? ru : null;
                reply = new ChatReplyInfo(rm.Id, rm.Content, rSender?.FullName ?? "");
            }

            var readers = reads
                .Where(r => r.LastReadAt.HasValue && r.LastReadAt.Value >= m.CreatedAt && r.UserId != m.SenderId)
                .Select(r =>
                {
                    var ru = userMap.TryGetValue(r.UserId, out var ru2) ? ru2 : null;
                    return new ChatMessageReaderDto(r.UserId, ru?.FullName ?? "", ru?.AvatarUrl, r.LastReadAt);
                })
                .ToList();

            return new ChatMessageDto(
                m.Id, m.ChannelId, m.SenderId,
                sender?.FullName ?? "", sender?.AvatarUrl,
                m.Content, m.Type, m.ReplyToId,
                reply, m.IsEdited, m.IsDeleted,
                m.DeletedForAll, m.CreatedAt, readers);
        }).ToList();

        result.Reverse();
        return Result<List<ChatMessageDto>>.Ok(result);
    }

    internal async Task<Result<List<MessageReader>>> GetMessageReadersAsync(int messageId)
    {
        var userId = _currentUser.UserId ?? 0;

        var message = await _db.ChatMessages
            .Where(m => m.Id == messageId)
            .Select(m => new { m.ChannelId, m.SenderId, m.CreatedAt })
            .FirstOrDefaultAsync();
        if (message == null) return Result<List<MessageReader>>.Fail("Mesaj bulunamadı", 404);

        var hasAccess = await HasChannelAccessAsync(message.ChannelId, userId);
        if (!hasAccess) return Result<List<MessageReader>>.Fail("Bu kanala erişiminiz yok", 403);

        var readers = await _db.ChatChannelMembers
            .Where(cm => cm.ChannelId == message.ChannelId && cm.LastReadAt.HasValue && cm.LastReadAt >= message.CreatedAt && cm.UserId != message.SenderId)
            .Join(_db.MessagingPeople, cm => cm.UserId, u => u.Id, (cm, u) => new
            {
                cm.UserId,
                FullName = u.FirstName + " " + u.LastName,
                u.AvatarUrl,
                cm.LastReadAt
            })
            .ToListAsync();

        var result = readers.Select(r => new MessageReader
        {
            UserId = r.UserId,
            FullName = r.FullName ?? "",
            AvatarUrl = r.AvatarUrl,
            ReadAt = r.LastReadAt!.Value
        }).ToList();

        return Result<List<MessageReader>>.Ok(result);
    }
}
