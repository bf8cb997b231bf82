/*
 * Poll entities: a poll, its options and its votes, linked by PollId. Each vote row names one
 * option and one user, so a user's several choices in a "multiple" poll take one row each.
 */
namespace Dravidor.Messaging.Domain;

/// <summary>Kanal anketi; PollType "single" (tek seçim) ya da "multiple" (çok seçim).</summary>
public class ChatPoll
{
    public int Id { get; set; }
    public int ChannelId { get; set; }
    public int CreatedBy { get; set; }
    public string Question { get; set; } = "";
    public string PollType { get; set; } = "single";
    public bool IsAnonymous { get; set; }
    public DateTime? ExpiresAt { get; set; }
    /// <summary>
    /// Kept apart from ExpiresAt, so a poll can be closed directly whether or not it has an expiry
    /// time.
    /// </summary>
    public bool IsClosed { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

public class ChatPollOption
{
    public int Id { get; set; }
    public int PollId { get; set; }
    public string Text { get; set; } = "";
}

public class ChatPollVote
{
    public int Id { get; set; }
    public int PollId { get; set; }
    public int OptionId { get; set; }
    public int UserId { get; set; }
}
