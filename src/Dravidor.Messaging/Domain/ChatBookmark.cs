using Microsoft.EntityFrameworkCore;

namespace Dravidor.Messaging.Domain;

/// <summary>Kullanıcının bir mesaja koyduğu yer imi (kullanıcı ve mesaj başına bir tane).</summary>
[Index(nameof(UserId), nameof(MessageId), IsUnique = true)]
public class ChatBookmark
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public int MessageId { get; set; }
    public string? Note { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
