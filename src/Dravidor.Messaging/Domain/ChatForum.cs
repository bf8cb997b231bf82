namespace Dravidor.Messaging.Domain;

/// <summary>Kanal forumunda bir konu; AcceptedReplyId konuyu açanın cevap seçtiği yanıt.</summary>
public class ChatForumTopic
{
    public int Id { get; set; }
    public int ChannelId { get; set; }
    public int AuthorId { get; set; }
    public string Title { get; set; } = "";
    public string Content { get; set; } = "";
    public string? Tags { get; set; }
    public int? AcceptedReplyId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>Konuya yanıt; ParentReplyId aynı konudaki başka bir yanıta yanıtı gösterir.</summary>
public class ChatForumReply
{
    public int Id { get; set; }
    public int TopicId { get; set; }
    public int AuthorId { get; set; }
    public string Content { get; set; } = "";
    public int? ParentReplyId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
