/*
 * Test doubles for the messaging module's host interfaces. A notifier and an assistant record what
 * they are asked to send in concurrent queues. An attachment binder reports a fixed size and a
 * current-user stub returns a fixed id and admin flag.
 */
using System.Collections.Concurrent;
using Dravidor.Messaging.Abstractions;
using Dravidor.Messaging.Domain;

namespace Dravidor.Messaging.Tests;

/// <summary>Bildirimleri kaydeden host bildiricisi.</summary>
public sealed class RecordingNotifier : IMessagingNotifier
{
    /// <summary>
    /// The server adds entries and the test reads them through a ConcurrentQueue; only the user id
    /// and the type are kept.
    /// </summary>
    public ConcurrentQueue<(int UserId, string Type)> Sent { get; } = new();

    public Task NotifyAsync(int userId, string type, string title, string body, string? entityType, int entityId, int actorUserId)
    {
        Sent.Enqueue((userId, type));
        return Task.CompletedTask;
    }
}

/// <summary>Boyutu testin verdiği, dosya adını adresinden çıkaran ek bağlayıcı.</summary>
public sealed class SizedAttachments(long size) : IMessagingAttachments
{
    /// <summary>
    /// Every file reports the size given to the constructor, whatever its URL.
    /// </summary>
    public Task<long?> StoredSizeAsync(string fileUrl) => Task.FromResult<long?>(size);

    /// <summary>
    /// A null URL gives null; otherwise the id is "f-" plus the channel id and the name is the
    /// URL's last segment, so /files/rapor.pdf in channel 5 gives ("f-5", "rapor.pdf").
    /// </summary>
    public Task<(string FileId, string FileName)?> AttachToChannelAsync(string fileUrl, int channelId, int userId) =>
        Task.FromResult<(string, string)?>(fileUrl == null ? null : ("f-" + channelId, Path.GetFileName(fileUrl)));
}

/// <summary>Anılınca cevap veren asistan; cevapları kaydeder.</summary>
public sealed class MentionAssistant(int assistantUserId) : IMessagingAssistant
{
    public ConcurrentQueue<(int ChannelId, string Text)> Replies { get; } = new();

    /// <summary>
    /// Answers true only when the assistant's own user id is among the mentioned ids.
    /// </summary>
    public Task<bool> ShouldReplyAsync(int channelId, ChatMessage message, List<int> mentionedUserIds) =>
        Task.FromResult(mentionedUserIds.Contains(assistantUserId));

    public Task ReplyAsync(int channelId, string text, int userId)
    {
        Replies.Enqueue((channelId, text));
        return Task.CompletedTask;
    }
}

public sealed class FixedUser(int? userId, bool isAdmin = false) : IMessagingCurrentUser
{
    public int? UserId => userId;
    public bool IsAdmin => isAdmin;
}
