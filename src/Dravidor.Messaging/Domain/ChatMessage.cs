/*
 * Persistence entities for chat messages, pinned messages and message translations, plus a
 * constant for the system message type. ChatMessage takes audit and soft-delete fields from the
 * shared contracts, and stores reactions as one JSON string instead of in a separate table.
 */
using Dravidor.Common.Data;

namespace Dravidor.Messaging.Domain;

/// <summary>Kanal mesajı: metin, sesli, dosya ya da sistem mesajı.</summary>
public class ChatMessage : IAuditedEntity, ISoftDeletable
{
    public int Id { get; set; }
    public int ChannelId { get; set; }
    public int SenderId { get; set; }
    public string? Content { get; set; }
    /// <summary>
    /// New messages are "text" unless set; system messages use ChatMessageType.System.
    /// </summary>
    public string MessageType { get; set; } = "text";
    public int? ReplyToId { get; set; }
    public string? FileUrl { get; set; }
    public string? FileName { get; set; }
    public long? FileSize { get; set; }
    public int? DurationMs { get; set; }
    public bool IsPinned { get; set; }
    public bool IsEdited { get; set; }
    public DateTime? EditedAt { get; set; }
    /// <summary>Tepkiler: emoji → kullanıcı kimlikleri, JSON olarak.</summary>
    public string? Reactions { get; set; }
    /// <summary>
    /// Has no initializer here, unlike ChatPoll.CreatedAt, so it keeps DateTime's default unless
    /// set before saving.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public int? CreatedBy { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public int? UpdatedBy { get; set; }
    public DateTime? DeletedAt { get; set; }

    /// <summary>Ekin adresi: <see cref="FileUrl"/>.</summary>
    public string? AttachmentUrl => FileUrl;
    /// <summary>Ekin adı: <see cref="FileName"/>.</summary>
    public string? AttachmentName => FileName;
}

/// <summary>Mesaj türleri.</summary>
public static class ChatMessageType
{
    public const string System = "system";
}

/// <summary>Kanalda sabitlenmiş mesaj.</summary>
public class PinnedMessage
{
    public int Id { get; set; }
    public int ChannelId { get; set; }
    /// <summary>
    /// ChannelId is stored next to MessageId, so a channel's pins can be listed without reading the
    /// messages.
    /// </summary>
    public int MessageId { get; set; }
}

/// <summary>Mesajın bir dile çevirisi.</summary>
public class MessageTranslation
{
    public int Id { get; set; }
    public int MessageId { get; set; }
    /// <summary>
    /// Holds a language code string; the seeded people use "tr" and "en".
    /// </summary>
    public string Language { get; set; } = "";
    public string Content { get; set; } = "";
}
