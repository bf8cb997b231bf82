using Dravidor.Messaging.Abstractions;
using Dravidor.Messaging.Constants;
using Dravidor.Messaging.Contracts;
using Dravidor.Messaging.Domain;
using Dravidor.Messaging.Guards;
using Dravidor.Results;
using Microsoft.EntityFrameworkCore;

namespace Dravidor.Messaging.Services;

/// <summary>Chat oda, üyelik, mesajlaşma ve okundu bilgisi servisi. Primary constructor DI.</summary>
public class ChatService(IMessagingDbContext _db, ICurrentUser _currentUser)
{
    /// <summary>
    /// Lists the user's channels, either archived or not, with the most recently updated first. A
    /// userId of zero or less returns an empty list and never touches the system channel.
    /// </summary>
    public async Task<Result<List<ChatChannelDto>>> GetMyChannelsAsync(int userId, bool archived)
    {
        if (userId <= 0)
            return Result<List<ChatChannelDto>>.Ok([]);

        // Runs before the query so the system channel, and the user's membership in it, always
        // exist when the list is built.
        await EnsureSystemChannelAsync(userId, _db);

        // Public and system channels are visible to everyone. Private channels are visible only to
        // their members. Soft-deleted channels never appear.
        var channels = await _db.ChatChannels
            .Where(c => c.IsArchived == archived && c.DeletedAt == null)
            .Where(c => !c.IsPrivate || c.IsSystem || c.Members.Any(m => m.UserId == userId))
            .OrderByDescending(c => c.UpdatedAt)
            .ToListAsync();

        // Unread counts come from the user's own membership rows, so a channel the user does not
        // belong to shows 0. The newest non-deleted message per channel is found as an id first
        // and then loaded as full rows.
        var channelIds = channels.Select(c => c.Id).ToList();

        // Okunmamış mesaj sayısı
        var unreadByChannel = await _db.ChatChannelMembers
            .Where(m => m.UserId == userId && channelIds.Contains(m.ChannelId))
            .ToDictionaryAsync(m => m.ChannelId, m => m.UnreadCount);

        // Son mesajlar
        var lastMessageIds = await _db.ChatMessages
            .Where(m => channelIds.Contains(m.ChannelId) && !m.IsDeleted)
            .GroupBy(m => m.ChannelId)
            .Select(g => g.OrderByDescending(m => m.CreatedAt).Select(m => m.Id).First())
            .ToListAsync();

        // Keying by ChannelId is safe because at most one id was picked per channel.
        var lastMessages = await _db.ChatMessages
            .Where(m => lastMessageIds.Contains(m.Id))
            .ToDictionaryAsync(m => m.ChannelId, m => m);

        // Son mesaj göndericilerinin profillerini toplu çek
        var senderIds = lastMessages.Values.Select(m => m.SenderId).Distinct().ToList();
        var senderProfiles = await _db.MessagingPeople
            .Where(u => senderIds.Contains(u.Id))
            .Select(u => new { u.Id, u.FullName, u.AvatarUrl })
            .ToDictionaryAsync(u => u.Id, u => new ChatSenderInfo(u.FullName, u.AvatarUrl));

        var dtos = channels.Select(c =>
        {
            var dto = new ChatChannelDto
            {
                Id = c.Id,
                Name = c.Name,
                Description = c.Description,
                Type = c.Type,
                ProjectId = c.ProjectId,
                AvatarPath = c.AvatarPath,
                MemberCount = c.MemberCount,
                UnreadCount = unreadByChannel.GetValueOrDefault(c.Id, 0),
                LastMessageAt = c.LastMessageAt,
                CreatedAt = c.CreatedAt,
                IsArchived = c.IsArchived,
                IsMuted = c.IsMuted,
                AllowVoiceCall = c.AllowVoiceCall,
                AllowVideoCall = c.AllowVideoCall
            };

            // A channel with no non-deleted messages gets no LastMessage.
            if (lastMessages.TryGetValue(c.Id, out var lastMsg))
            {
                dto.LastMessage = MapMessageDto(lastMsg, senderProfiles);
            }

            return dto;
        }).ToList();

        return Result<List<ChatChannelDto>>.Ok(dtos);
    }

    /// <summary>
    /// Creates the channel with the caller as owner. The first save is needed so channel.Id exists
    /// before any membership row refers to it.
    /// </summary>
    public async Task<Result<ChatChannelDto>> CreateChannelAsync(CreateChatChannelDto dto)
    {
        var userId = _currentUser.UserId ?? 0;

        var channel = new ChatChannel
        {
            Name = dto.Name.Trim(),
            Type = dto.Type,
            Description = dto.Description,
            ProjectId = dto.ProjectId,
            LinkedEntityType = dto.LinkedEntityType,
            LinkedEntityId = dto.LinkedEntityId,
            IsPrivate = dto.IsPrivate,
            AllowVoiceCall = dto.AllowVoiceCall,
            AllowVideoCall = dto.AllowVideoCall
        };

        _db.ChatChannels.Add(channel);
        await _db.SaveChangesAsync();

        // Oluşturanı member olarak ekle
        _db.ChatChannelMembers.Add(new ChatChannelMember
        {
            ChannelId = channel.Id,
            UserId = userId,
            Role = "owner"
        });

        // Belirtilen üyeleri ekle
        if (dto.MemberIds != null)
        {
            // The creator is skipped in MemberIds so they are not added a second time with the
            // member role.
            foreach (var memberId in dto.MemberIds.Where(id => id != userId))
            {
                _db.ChatChannelMembers.Add(new ChatChannelMember
                {
                    ChannelId = channel.Id,
                    UserId = memberId,
                    Role = "member"
                });
            }
        }

        // The count is the creator plus every other listed id. Example: user 1 passing MemberIds
        // [1, 2, 3] gives 1 + 2 = 3.
        channel.MemberCount = 1 + (dto.MemberIds?.Count(id => id != userId) ?? 0);
        await _db.SaveChangesAsync();

        return Result<ChatChannelDto>.Ok(new ChatChannelDto
        {
            Id = channel.Id,
            Name = channel.Name,
            Description = channel.Description,
            Type = channel.Type,
            ProjectId = channel.ProjectId,
            AvatarPath = channel.AvatarPath,
            MemberCount = channel.MemberCount,
            CreatedAt = channel.CreatedAt,
            AllowVoiceCall = channel.AllowVoiceCall,
            AllowVideoCall = channel.AllowVideoCall
        });
    }

    /// <summary>
    /// Only members may read. Returns up to count messages, never more than 200, that are older
    /// than beforeId, oldest first. Deleted messages are left out.
    /// </summary>
    public async Task<Result<List<ChatMessageDto>>> GetMessagesAsync(int channelId, int? beforeId, int count)
    {
        // Kanal üyesi mi?
        var userId = _currentUser.UserId ?? 0;
        var isMember = await _db.ChatChannelMembers.AnyAsync(m => m.ChannelId == channelId && m.UserId == userId);
        if (!isMember)
            return Result<List<ChatMessageDto>>.Fail("Bu kanalın üyesi değilsiniz", 403);

        var query = _db.ChatMessages
            .Where(m => m.ChannelId == channelId && !m.IsDeleted);

        if (beforeId.HasValue)
            query = query.Where(m => m.Id < beforeId.Value);

        // Sorting newest first makes Take keep the latest page. The reverse below then restores
        // reading order.
        var messages = await query
            .OrderByDescending(m => m.Id)
            .Take(Math.Min(count, 200))
            .ToListAsync();

        messages.Reverse(); // Eski → Yeni sırala

        var senders = await ChatSenderHelper.GetChatSendersAsync(_db, messages.Select(m => m.SenderId).Distinct());

        var dtos = messages.Select(m => MapMessageDto(m, senders)).ToList();

        return Result<List<ChatMessageDto>>.Ok(dtos);
    }

    /// <summary>
    /// Sends as the current user, members only. It stamps LastMessageAt on the channel and raises
    /// UnreadCount for every other member, all in one SaveChanges.
    /// </summary>
    public async Task<Result<ChatMessageDto>> SendMessageAsync(int channelId, string content, string? description = null)
    {
        var userId = _currentUser.UserId ?? 0;
        if (!await _db.ChatChannelMembers.AnyAsync(m => m.ChannelId == channelId && m.UserId == userId))
            return Result<ChatMessageDto>.Fail("Bu kanalın üyesi değilsiniz", 403);

        var msg = new ChatMessage
        {
            ChannelId = channelId,
            SenderId = userId,
            Content = content,
            Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim()
        };

        _db.ChatMessages.Add(msg);

        // A missing channel row does not block the send. Only the LastMessageAt stamp is skipped.
        var channel = await _db.ChatChannels.AsTracking().FirstOrDefaultAsync(c => c.Id == channelId);
        if (channel != null)
        {
            channel.LastMessageAt = DateTime.UtcNow;
        }

        // Okunmamış sayaçlarını artır (gönderen hariç). AsTracking tek round-trip, SaveChanges tek yerede commit.
        var members = await _db.ChatChannelMembers.AsTracking()
            .Where(m => m.ChannelId == channelId && m.UserId != userId)
            .ToListAsync();
        foreach (var m in members) m.UnreadCount++;

        await _db.SaveChangesAsync();

        var sender = await _db.MessagingPeople
            .Where(u => u.Id == userId)
            .Select(u => new { u.FullName, u.AvatarUrl })
            .FirstOrDefaultAsync();

        var senders = new Dictionary<int, ChatSenderInfo>();
        if (sender != null)
        {
            senders[userId] = new ChatSenderInfo(sender.FullName, sender.AvatarUrl);
        }

        return Result<ChatMessageDto>.Ok(MapMessageDto(msg, senders));
    }

    /// <summary>
    /// Soft delete: only DeletedAt and UpdatedAt change, and the rows stay. Only a member with the
    /// owner role may delete, and there is no global admin bypass.
    /// </summary>
    public async Task<Result> DeleteChannelAsync(int channelId)
    {
        var userId = _currentUser.UserId ?? 0;
        var channel = await _db.ChatChannels.FindAsync(channelId);
        if (channel == null)
            return Result.Fail("Kanal bulunamadı", 404);

        // Sadece owner silebilir
        var membership = await _db.ChatChannelMembers
            .FirstOrDefaultAsync(m => m.ChannelId == channelId && m.UserId == userId);
        if (membership == null || membership.Role != "owner")
            return Result.Fail("Bu işlem için yetkiniz yok", 403);

        channel.DeletedAt = DateTime.UtcNow;
        channel.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync();

        return Result.Ok();
    }

    /// <summary>
    /// Unlike the toggle overload, this sets the state explicitly. It needs an owner or admin
    /// membership and has no global admin bypass.
    /// </summary>
    public async Task<Result> ArchiveChannelAsync(int channelId, bool archive)
    {
        var channel = await _db.ChatChannels.FindAsync(channelId);
        if (channel == null)
            return Result.Fail("Kanal bulunamadı", 404);

        // Sadece owner ya da admin arşivleyebilir
        var membership = await _db.ChatChannelMembers
            .FirstOrDefaultAsync(m => m.ChannelId == channelId && m.UserId == (_currentUser.UserId ?? 0));
        if (membership == null || (membership.Role != "owner" && membership.Role != "admin"))
            return Result.Fail("Bu işlem için yetkiniz yok", 403);

        channel.IsArchived = archive;
        channel.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync();

        return Result.Ok();
    }

    /// <summary>
    /// Resets the unread counter and stamps LastReadAt, which the read receipts compare with each
    /// message's CreatedAt. For a non-member it does nothing, silently.
    /// </summary>
    public async Task MarkReadAsync(int channelId)
    {
        var userId = _currentUser.UserId ?? 0;
        var member = await _db.ChatChannelMembers
            .FirstOrDefaultAsync(m => m.ChannelId == channelId && m.UserId == userId);
        if (member != null)
        {
            member.UnreadCount = 0;
            member.LastReadAt = DateTime.UtcNow;
            await _db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Only the sender can edit. Someone else's message gets the same 404 as a missing one.
    /// </summary>
    public async Task<Result<ChatMessageDto>> EditMessageAsync(int messageId, string newContent)
    {
        var userId = _currentUser.UserId ?? 0;
        var msg = await _db.ChatMessages
            .FirstOrDefaultAsync(m => m.Id == messageId && m.SenderId == userId);
        if (msg == null)
            return Result<ChatMessageDto>.Fail("Mesaj bulunamadı", 404);

        msg.Content = newContent;
        msg.IsEdited = true;
        msg.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync();

        var sender = await _db.MessagingPeople
            .Where(u => u.Id == userId)
            .Select(u => new { u.FullName, u.AvatarUrl })
            .FirstOrDefaultAsync();

        var senders = new Dictionary<int, ChatSenderInfo>();
        if (sender != null)
        {
            senders[userId] = new ChatSenderInfo(sender.FullName, sender.AvatarUrl);
        }

        return Result<ChatMessageDto>.Ok(MapMessageDto(msg, senders));
    }

    /// <summary>
    /// Soft delete: the text is replaced by a placeholder and IsDeleted hides the message from
    /// message lists and last-message lookups.
    /// </summary>
    public async Task<Result> DeleteMessageAsync(int messageId)
    {
        var userId = _currentUser.UserId ?? 0;
        var msg = await _db.ChatMessages
            .FirstOrDefaultAsync(m => m.Id == messageId && m.SenderId == userId);
        if (msg == null)
            return Result.Fail("Mesaj bulunamadı", 404);

        msg.IsDeleted = true;
        msg.Content = "Bu mesaj silindi";
        msg.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync();

        return Result.Ok();
    }

    /// <summary>Sistem kanalı yoksa mevcut şirket kanalını sistem kanalına dönüştürür, o da yoksa "Genel Sohbet" kanalını oluşturur; kullanıcı üye değilse ekler.</summary>
    private static async Task<int> EnsureSystemChannelAsync(int userId, IMessagingDbContext _db)
    {
        // Order of preference: an existing system channel, then the oldest non-archived
        // company-linked channel by Id, then a newly created channel.
        var channel = await _db.ChatChannels
            .FirstOrDefaultAsync(c => c.IsSystem && c.DeletedAt == null)
            ?? await _db.ChatChannels
                .Where(c => c.LinkedEntityType == "company" && !c.IsArchived && c.DeletedAt == null)
                .OrderBy(c => c.Id)
                .FirstOrDefaultAsync();

        if (channel == null)
        {
            channel = new ChatChannel
            {
                Name = "Genel Sohbet",
                Type = "group",
                Description = "Tüm çalışanların ortak kanalı",
                IsPrivate = false,
                AutoSyncMembers = true,
                AllowVoiceCall = true,
                AllowVideoCall = true,
                LinkedEntityType = "company",
                IsSystem = true
            };
            _db.ChatChannels.Add(channel);
            await _db.SaveChangesAsync();
        }
        else if (!channel.IsSystem)
        {
            // Mevcut şirket kanalını sistem kanalına dönüştür
            channel.IsSystem = true;
            await _db.SaveChangesAsync();
        }

        // A userId of zero or less only makes sure the channel exists and adds no membership.
        if (userId > 0)
        {
            var isMember = await _db.ChatChannelMembers
                .AnyAsync(m => m.ChannelId == channel.Id && m.UserId == userId);
            if (!isMember)
            {
                _db.ChatChannelMembers.Add(new ChatChannelMember
                {
                    ChannelId = channel.Id,
                    UserId = userId,
                    Role = "member"
                });
                // The membership is saved before the recount so the new row is included in it.
                await _db.SaveChangesAsync();

                // The count is taken from the rows rather than incremented, and only members that
                // have a person record are counted.
                channel.MemberCount = await _db.ChatChannelMembers
                    .CountAsync(m => m.ChannelId == channel.Id
                        && _db.MessagingPeople.Any(u => u.Id == m.UserId));
                await _db.SaveChangesAsync();
            }
        }

        return channel.Id;
    }
}
