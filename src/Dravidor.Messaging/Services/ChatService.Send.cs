/*
 * Sends a user's chat message into a channel and builds preview text for stored messages. A send
 * runs in this order: access check, rejection of client-sent system messages, a voice size limit,
 * binding the file to the channel, saving the message, updating the channel's LastMessageAt,
 * notifying mentioned users, an optional assistant reply, and finally mapping to a DTO. State such
 * as _db, _attachments, _assistant and _currentUser is shared with the rest of the partial class.
 */
using System.Text.Json;
using Dravidor.Messaging.Contracts;
using Dravidor.Messaging.Domain;
using Dravidor.Messaging.Abstractions;
using Dravidor.Results;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
namespace Dravidor.Messaging.Services;

public partial class ChatService
{
    public async Task<Result<ChatMessageDto>> SendMessageAsync(int channelId, SendMessageRequest request)
    {
        // A missing user id becomes 0, and the access check below is run with that value.
        var userId = _currentUser.UserId.GetValueOrDefault();
        if (!await HasChannelAccessAsync(channelId, userId))
            return Result<ChatMessageDto>.Fail("Bu kanala erişiminiz yok", 403);

        // Sistem mesajları yalnızca sunucu tarafından oluşturulur.
        if (string.Equals(request.MessageType, "system", StringComparison.OrdinalIgnoreCase))
            return Result<ChatMessageDto>.Fail("Geçersiz mesaj türü", 400);

        // Sesli mesaj: boyut sınırı + otomatik eklenti bağlama. Kota aşımında onay
        // sorulmaz — mesaj gönderilmez.
        if (request.MessageType == "voice" && _attachments != null)
        {
            // A null size skips the limit rather than rejecting the message; only a known size
            // above VoiceMaxBytes fails with 413.
            var size = await _attachments.StoredSizeAsync(request.FileUrl);
            if (size.HasValue)
            {
                if (size.Value > VoiceMaxBytes)
                    return Result<ChatMessageDto>.Fail("Sesli mesaj en çok 10 MB olabilir", 413);
            }
        }
        if (_attachments != null)
        {
            // Runs for every message type whenever an attachment service exists. A client-supplied
            // FileName is kept, and the stored name only fills a null.
            var attached = await _attachments.AttachToChannelAsync(request.FileUrl, channelId, userId);
            if (attached.HasValue)
            {
                request.FileName ??= attached.Value.FileName;
            }
        }

        // DurationMs survives only for voice messages in the range 1 to 300000 ms; for example,
        // 400000 or a text message's duration becomes null.
        var msg = new ChatMessage
        {
            ChannelId = channelId,
            SenderId = userId,
            Content = request.Content,
            MessageType = request.MessageType,
            ReplyToId = request.ReplyToId,
            FileUrl = request.FileUrl,
            FileName = request.FileName,
            FileSize = request.FileSize,
            DurationMs = request.MessageType == "voice" && request.DurationMs is > 0 and <= 300_000
                ? request.DurationMs
                : null,
        };

        _db.ChatMessages.Add(msg);
        await _db.SaveChangesAsync();
        // This update goes straight to the database and runs after the insert, so the channel's
        // LastMessageAt takes the saved message's CreatedAt.
        await _db.ChatChannels.Where(c => c.Id == channelId)
            .ExecuteUpdateAsync(s => s.SetProperty(c => c.LastMessageAt, msg.CreatedAt));

        // If no person row matches, sender is null, so notifications get a null name and the DTO
        // gets an empty SenderName.
        var sender = await _db.MessagingPeople.Where(u => u.Id == userId)
            .Select(u => new { FullName = u.FullName, AvatarUrl = u.AvatarUrl })
            .FirstOrDefaultAsync();
        await AnilanlaraBildirAsync(channelId, msg, request.MentionedUserIds, sender?.FullName);

        if (_assistant != null)
        {
            // The message is already saved, so assistant errors are only logged and never fail the
            // send.
            try
            {
                if (await _assistant.ShouldReplyAsync(channelId, msg, request.MentionedUserIds))
                    await _assistant.ReplyAsync(channelId, msg.Content ?? "", userId);
            }
            catch (Exception ex)
            {
                _log?.LogWarning(ex, "Asistan kanal cevabi verilemedi. Kanal: {Kanal}", channelId);
            }
        }

        return Result<ChatMessageDto>.Ok(new ChatMessageDto
        {
            Id = msg.Id,
            ChannelId = msg.ChannelId,
            SenderId = msg.SenderId,
            SenderName = sender?.FullName ?? "",
            SenderAvatar = sender?.AvatarUrl,
            Content = msg.Content,
            MessageType = msg.MessageType,
            ReplyToId = msg.ReplyToId,
            FileUrl = msg.FileUrl,
            FileName = msg.FileName,
            FileSize = msg.FileSize,
            DurationMs = msg.DurationMs,
            CreatedAt = msg.CreatedAt
        });
    }

    /// <summary>
    /// Non-system or empty messages use PreviewText. System JSON whose kind is member_added becomes
    /// a name plus suffix, with a fallback phrase when the person is not found. Other kinds and
    /// unparsable JSON return the raw content.
    /// </summary>
    private async Task<string> CreateMemberChangeNoticeAsync(ChatMessage msg)
    {
        if (msg.MessageType != "system" || string.IsNullOrEmpty(msg.Content))
            return PreviewText(msg.MessageType, msg.Content);

        try
        {
            using var doc = JsonDocument.Parse(msg.Content);
            var root = doc.RootElement;
            if (root.TryGetProperty("kind", out var kindEl) && kindEl.GetString() == "member_added")
            {
                var targetId = root.GetProperty("targetUserId").GetInt32();
                var isExternal = root.TryGetProperty("targetIsExternal", out var ext) && ext.GetBoolean();
                var targetName = await _db.MessagingPeople.AsNoTracking()
                    .Where(u => u.Id == targetId)
                    .Select(u => u.FirstName + " " + u.LastName)
                    .FirstOrDefaultAsync();
                var suffix = isExternal ? "dış katılımcı olarak eklendi" : "eklendi";
                return (targetName?.Trim() ?? "Bir kullanıcı") + " " + suffix;
            }
        }
        catch (JsonException) { }

        return msg.Content;
    }
}

/// <summary>
/// Carries a sender's display name, avatar URL and an optional title, all nullable.
/// </summary>
public sealed record ChatSenderInfo(string? Name, string? AvatarUrl, string? Title = null);
