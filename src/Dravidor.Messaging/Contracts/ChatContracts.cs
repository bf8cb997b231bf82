/*
 * Data shapes for the chat API. They cover channel and message DTOs with nested member,
 * last-message and reply-preview types, search results and preview lines, and request bodies for
 * creating channels, sending, editing, reacting and adding members. ChatMessageDto also keeps
 * older property names that read and write the current ones and are left out of JSON.
 */
using System.Text.Json.Serialization;

namespace Dravidor.Messaging.Contracts;

public class ChatChannelDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? DisplayName { get; set; }
    public string Type { get; set; } = "";
    public string? Description { get; set; }
    public bool IsPrivate { get; set; }
    public bool IsArchived { get; set; }
    public int? TeamId { get; set; }
    public int? RiskPanelId { get; set; }
    public int? InspectionPanelId { get; set; }
    public int? GlobalTenantId { get; set; }
    public int? OwnerUserId { get; set; }
    public int? CreatedBy { get; set; }
    public int? DmPartnerId { get; set; }
    public int MemberCount { get; set; }
    public List<ChatChannelMemberInfo>? Members { get; set; }
    public int? PinnedMessageId { get; set; }
    public ChatChannelLastMessage? LastMessage { get; set; }
    public string? LastMessageSender { get; set; }
    public DateTime? LastMessageAt { get; set; }
    public DateTime? LastReadAt { get; set; }
    public int UnreadCount { get; set; }
    public DateTime CreatedAt { get; set; }
}

public sealed record ChatChannelMemberInfo(int UserId, string? Name, string? Role);

public class ChatChannelLastMessage
{
    public int Id { get; set; }
    public string? Content { get; set; }
    public string MessageType { get; set; } = "";
    public string SenderName { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}

public class ChatMessageDto
{
    public int Id { get; set; }
    public int ChannelId { get; set; }
    public int SenderId { get; set; }
    public string? SenderName { get; set; }
    public string? SenderAvatar { get; set; }
    public string? SenderTitle { get; set; }
    public string? Content { get; set; }
    public string MessageType { get; set; } = "";
    public int? ReplyToId { get; set; }
    /// <summary>
    /// ReplyTo holds a whole nested message. ReplyPreview carries only its id, type, content, file
    /// name and sender name; either may be null.
    /// </summary>
    public ChatMessageDto? ReplyTo { get; set; }
    public ChatMessageReplyPreview? ReplyPreview { get; set; }
    public string? FileUrl { get; set; }
    public string? FileName { get; set; }
    public long? FileSize { get; set; }
    public int? DurationMs { get; set; }
    public bool IsPinned { get; set; }
    public bool IsEdited { get; set; }
    public DateTime? EditedAt { get; set; }
    /// <summary>
    /// Maps each emoji to the ids of users who reacted with it; on ChatMessage the same data is
    /// kept as a JSON string.
    /// </summary>
    public Dictionary<string, List<int>>? Reactions { get; set; }
    public List<int>? ReadBy { get; set; }
    public int RecipientCount { get; set; }
    public DateTime CreatedAt { get; set; }

    // Aynı alanın eski adları: yazılan değer yukarıdaki alana gider.
    [JsonIgnore] public string? SenderAvatarUrl { get => SenderAvatar; set => SenderAvatar = value; }
    /// <summary>
    /// These aliases hold no state of their own, so setting Edited = true sets IsEdited. JsonIgnore
    /// keeps each value from appearing twice in output.
    /// </summary>
    [JsonIgnore] public string? SenderPosition { get => SenderTitle; set => SenderTitle = value; }
    [JsonIgnore] public bool Edited { get => IsEdited; set => IsEdited = value; }
    [JsonIgnore] public string? AttachmentUrl { get => FileUrl; set => FileUrl = value; }
    [JsonIgnore] public string? AttachmentName { get => FileName; set => FileName = value; }
}

public class ChatMessageReplyPreview
{
    public int Id { get; set; }
    public string MessageType { get; set; } = "";
    public string? Content { get; set; }
    public string? FileName { get; set; }
    public string SenderName { get; set; } = "";
}

public class ChatSearchResult
{
    public int MessageId { get; set; }
    public int ChannelId { get; set; }
    public string ChannelName { get; set; } = "";
    public string SenderName { get; set; } = "";
    public string? Content { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>Asistana özetlemede verilen bir sohbet satırı.</summary>
public sealed record ChatPreviewLine(string SenderName, string? Content);

public class CreateChatChannelRequest
{
    public string? Name { get; set; }
    /// <summary>
    /// "group" is used when the request body omits Type.
    /// </summary>
    public string Type { get; set; } = "group";
    public string? Description { get; set; }
    public bool IsPrivate { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null when the field is absent from the body.
    /// </summary>
    public List<int> MemberIds { get; set; } = new();
}

public class SendMessageRequest
{
    public string? Content { get; set; }
    /// <summary>
    /// Defaults to "text", the same default as ChatMessage.MessageType.
    /// </summary>
    public string MessageType { get; set; } = "text";
    public int? ReplyToId { get; set; }
    public string? FileUrl { get; set; }
    public string? FileName { get; set; }
    public long? FileSize { get; set; }
    public int? DurationMs { get; set; }
    /// <summary>
    /// Empty by default when no mentions are sent.
    /// </summary>
    public List<int> MentionedUserIds { get; set; } = new();
}

public class EditMessageRequest
{
    /// <summary>
    /// An absent field leaves Content as an empty string, not null.
    /// </summary>
    public string Content { get; set; } = "";
}

public class ReactRequest
{
    public string Emoji { get; set; } = "";
}

public class AddChannelMemberRequest
{
    public int UserId { get; set; }
    public string? Role { get; set; }
}
