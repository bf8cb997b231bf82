/*
 * Serves chat read queries and membership and archive changes, using the current user from
 * _currentUser. The list methods share one pattern: check channel access or membership, load
 * matching ChatMessages, batch-load their senders into a dictionary keyed by person id, and map
 * each message through MapMessageDto, which decodes stored reactions with ParseReactions. Missing
 * records and denied access come back as Result.Fail with an HTTP-style status code.
 * RemoveMemberAsync and ArchiveChannelAsync read the caller's role from ChatChannelMembers and let
 * a global admin skip the channel role check.
 */
using Microsoft.EntityFrameworkCore;
using Dravidor.Messaging.Abstractions;
using Dravidor.Messaging.Contracts;
using Dravidor.Messaging.Domain;
using System.Text.Json;
using Dravidor.Results;
using Dravidor.Text;

namespace Dravidor.Messaging.Services;

public partial class ChatService
{
    public async Task<Result<List<ChatSearchResult>>> SearchMessagesAsync(string query, int? channelId)
    {
        // With no signed-in user this becomes 0, so the membership lookup below matches no rows
        // and the search returns an empty list.
        var userId = _currentUser.UserId.GetValueOrDefault();

        var memberChannelIds = await _db.ChatChannelMembers
            .Where(m => m.UserId == userId)
            .Select(m => m.ChannelId)
            .ToListAsync();

        // Both sides are lowercased, and the stored content also has "ı" replaced with "i", before
        // the substring test, so the match is case-insensitive on the message side.
        var q = _db.ChatMessages
            .Where(m => memberChannelIds.Contains(m.ChannelId)
                     && m.Content.ToLower().Replace("ı", "i").Contains(SearchText.Fold(query)));

        // This only narrows the member-channel filter above. Passing a channel the user does not
        // belong to yields an empty result, not an error.
        if (channelId.HasValue)
            q = q.Where(m => m.ChannelId == channelId.Value);

        // Only the 50 newest matches are returned. Ordering happens before Take, so older hits
        // beyond the cap are dropped.
        var messages = await q.OrderByDescending(m => m.CreatedAt).Take(50).ToListAsync();

        var chIds = messages.Select(m => m.ChannelId).Distinct().ToList();
        var channels = await _db.ChatChannels
            .Where(c => chIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.Name);

        // Names are built in the query and trimmed, so a person with an empty LastName gets "Ann"
        // rather than "Ann ". Senders not found map to an empty name.
        var senderIds = messages.Select(m => m.SenderId).Distinct().ToList();
        var senders = await _db.MessagingPeople
            .Where(u => senderIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => (u.FirstName + " " + u.LastName).Trim());

        return Result<List<ChatSearchResult>>.Ok(messages.Select(m => new ChatSearchResult
        {
            MessageId = m.Id,
            ChannelId = m.ChannelId,
            ChannelName = DisplayName(channels.GetValueOrDefault(m.ChannelId, "")),
            SenderName = senders.GetValueOrDefault(m.SenderId, ""),
            Content = m.Content,
            CreatedAt = m.CreatedAt
        }).ToList());
    }

    public async Task<Result<List<ChatMessageDto>>> GetThreadAsync(int messageId)
    {
        var parentMsg = await _db.ChatMessages.FirstOrDefaultAsync(m => m.Id == messageId);
        // A missing message and a message in a channel the user cannot access both return the same
        // 404 text, so the caller cannot tell the two cases apart.
        if (parentMsg == null)
            return Result<List<ChatMessageDto>>.Fail("Mesaj bulunamadı", 404);
        if (!await HasChannelAccessAsync(parentMsg.ChannelId, _currentUser.UserId ?? 0))
            return Result<List<ChatMessageDto>>.Fail("Mesaj bulunamadı", 404);

        // Only direct replies whose ReplyToId is this message are loaded, oldest first. Replies to
        // those replies are not followed.
        var replies = await _db.ChatMessages
            .Where(m => m.ReplyToId == messageId)
            .OrderBy(m => m.CreatedAt)
            .ToListAsync();

        // The parent goes first, so index 0 of the result is always the thread root and the
        // replies follow in time order.
        var allMsgs = new List<ChatMessage> { parentMsg };
        allMsgs.AddRange(replies);

        var senderIds = allMsgs.Select(m => m.SenderId).Distinct().ToList();
        var users = await _db.MessagingPeople.Where(u => senderIds.Contains(u.Id)).ToListAsync();
        var usersDict = users.ToDictionary(u => u.Id, u => new ChatSenderInfo(u.FullName, u.AvatarUrl, u.Title));

        return Result<List<ChatMessageDto>>.Ok(allMsgs.Select(m => MapMessageDto(m, usersDict)).ToList());
    }

    public async Task<Result<List<ChatMessageDto>>> GetPinnedMessagesAsync(int channelId)
    {
        if (!await HasChannelAccessAsync(channelId, _currentUser.UserId ?? 0))
            return Result<List<ChatMessageDto>>.Fail("Bu kanala erişiminiz yok", 403);
        // Pinned messages come back newest first, with no limit on count.
        var messages = await _db.ChatMessages
            .Where(m => m.ChannelId == channelId && m.IsPinned)
            .OrderByDescending(m => m.CreatedAt)
            .ToListAsync();

        var senderIds = messages.Select(m => m.SenderId).Distinct().ToList();
        var users = await _db.MessagingPeople.Where(u => senderIds.Contains(u.Id)).ToListAsync();
        var usersDict = users.ToDictionary(u => u.Id, u => new ChatSenderInfo(u.FullName, u.AvatarUrl, u.Title));

        return Result<List<ChatMessageDto>>.Ok(messages.Select(m => MapMessageDto(m, usersDict)).ToList());
    }

    public async Task<Result<List<ChatMessageDto>>> GetChannelFilesAsync(int channelId)
    {
        if (!await HasChannelAccessAsync(channelId, _currentUser.UserId ?? 0))
            return Result<List<ChatMessageDto>>.Fail("Bu kanala erişiminiz yok", 403);
        // Soft-deleted messages (DeletedAt set) are left out here, so a deleted file upload no
        // longer appears in the channel's file list.
        var messages = await _db.ChatMessages
            .Where(m => m.ChannelId == channelId && m.FileUrl != null && m.DeletedAt == null)
            .OrderByDescending(m => m.CreatedAt)
            .ToListAsync();

        var senderIds = messages.Select(m => m.SenderId).Distinct().ToList();
        var users = await _db.MessagingPeople.Where(u => senderIds.Contains(u.Id)).ToListAsync();
        var usersDict = users.ToDictionary(u => u.Id, u => new ChatSenderInfo(u.FullName, u.AvatarUrl, u.Title));

        return Result<List<ChatMessageDto>>.Ok(messages.Select(m => MapMessageDto(m, usersDict)).ToList());
    }

    private ChatMessageDto MapMessageDto(ChatMessage m, IReadOnlyDictionary<int, ChatSenderInfo> users)
    {
        var senderName = "";
        string? senderAvatar = null;
        // A sender missing from the dictionary gets an empty name and a null avatar instead of
        // failing the whole mapping.
        if (users.TryGetValue(m.SenderId, out var u))
        {
            senderName = u.Name;
            senderAvatar = u.AvatarUrl;
        }

        return new ChatMessageDto
        {
            Id = m.Id,
            ChannelId = m.ChannelId,
            SenderId = m.SenderId,
            SenderName = senderName,
            SenderAvatar = senderAvatar,
            Content = m.Content,
            MessageType = m.MessageType,
            ReplyToId = m.ReplyToId,
            IsPinned = m.IsPinned,
            IsEdited = m.IsEdited,
            FileUrl = m.FileUrl,
            FileName = m.FileName,
            FileSize = m.FileSize,
            DurationMs = m.DurationMs,
            Reactions = ParseReactions(m),
            CreatedAt = m.CreatedAt
        };
    }

    /// <summary>Mesajın JSON olarak saklanan tepkilerini (emoji → kullanıcılar) çözer.</summary>
    private static Dictionary<string, List<int>>? ParseReactions(ChatMessage m)
    {
        Dictionary<string, List<int>>? reactions = null;
        // Null or empty storage yields null, not an empty dictionary. Malformed JSON is swallowed
        // by the catch and also yields null, so one bad row cannot break a message list.
        if (!string.IsNullOrEmpty(m.Reactions))
        {
            try
            {
                reactions = JsonSerializer.Deserialize<Dictionary<string, List<int>>>(m.Reactions);
            }
            catch { }
        }
        return reactions;
    }

    public async Task<Result<bool>> RemoveMemberAsync(int channelId, int userId)
    {
        // The role check runs only when someone else is being removed. Removing yourself, or
        // acting as a global admin, skips it.
        var caller = _currentUser.UserId.GetValueOrDefault();

        // Yetkilendirme: kanalın sahibi ya da yöneticisi kaldırabilir ya da herkes kendini çıkarır.
        if (userId != caller && !_currentUser.IsAdmin)
        {
            var callerRole = await _db.ChatChannelMembers
                .Where(m => m.ChannelId == channelId && m.UserId == caller)
                .Select(m => m.Role)
                .FirstOrDefaultAsync();
            // A caller who is not a member of the channel gets 404 rather than 403.
            if (callerRole == null)
                return Result<bool>.Fail("Kanal bulunamadı", 404);
            if (callerRole != "owner" && callerRole != "admin")
                return Result<bool>.Fail("Gruptan kişiyi yalnız grup sahibi ya da yöneticisi çıkarabilir", 403);
        }

        var member = await _db.ChatChannelMembers.FirstOrDefaultAsync(
            m => m.ChannelId == channelId && m.UserId == userId);
        // The target's membership is checked only after authorization, so a non-member caller
        // learns nothing about who belongs to the channel.
        if (member == null) return Result<bool>.Fail("Üyelik bulunamadı", 404);
        _db.ChatChannelMembers.Remove(member);
        await _db.SaveChangesAsync();
        return Result<bool>.Ok(true);
    }

    public async Task<Result<bool>> ArchiveChannelAsync(int channelId)
    {
        var channel = await _db.ChatChannels.FirstOrDefaultAsync(c => c.Id == channelId);
        if (channel == null) return Result<bool>.Fail("Kanal bulunamadı", 404);

        var uid = _currentUser.UserId.GetValueOrDefault();
        var callerRole = await _db.ChatChannelMembers
            .Where(m => m.ChannelId == channelId && m.UserId == uid)
            .Select(m => m.Role)
            .FirstOrDefaultAsync();
        // A global admin passes both checks even with no membership row. For everyone else, a
        // missing role gives 404 and a non-owner, non-admin role gives 403.
        if (callerRole == null && !_currentUser.IsAdmin)
            return Result<bool>.Fail("Kanal bulunamadı", 404);
        if (callerRole != "owner" && callerRole != "admin" && !_currentUser.IsAdmin)
            return Result<bool>.Fail("Kanalı yalnız kanal sahibi ya da yöneticisi arşivleyebilir", 403);

        // This toggles the flag. Calling it on an archived channel unarchives it, and the returned
        // value is the new state, for example true after the first call and false after the
        // second.
        channel.IsArchived = !channel.IsArchived;
        await _db.SaveChangesAsync();
        return Result<bool>.Ok(channel.IsArchived);
    }

    public sealed partial record MessageReader(int UserId, string Name, string? AvatarUrl, DateTime? ReadAt);
}
