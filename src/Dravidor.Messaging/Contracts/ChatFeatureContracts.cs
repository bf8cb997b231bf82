/*
 * Read-only result records built with positional constructors, for chat polls, bookmarks, forum
 * threads and message statistics. A forum thread pairs one topic with its replies, and statistics
 * carry a per-day breakdown.
 */
namespace Dravidor.Messaging.Contracts;

/// <summary>Anket ve sonuçları; VoterIds anonim ankette boştur.</summary>
public sealed record ChatPollDto(int Id, int ChannelId, int CreatedBy, string Question, string PollType,
    bool IsAnonymous, bool IsClosed, DateTime? ExpiresAt, int TotalVotes, List<ChatPollOptionDto> Options);

/// <summary>
/// VoteCount stands on its own, so counts can be shown even when VoterIds carries no ids.
/// </summary>
public sealed record ChatPollOptionDto(int Id, string Text, int VoteCount, List<int>? VoterIds);

/// <summary>
/// Joins the bookmark with the message it points to: CreatedAt is when the bookmark was made, and
/// MessageCreatedAt is when the message was sent.
/// </summary>
public sealed record ChatBookmarkDto(int Id, int MessageId, int ChannelId, string? Note, DateTime CreatedAt,
    string? Content, int SenderId, DateTime MessageCreatedAt);

public sealed record ChatForumTopicDto(int Id, int ChannelId, int AuthorId, string Title, string Content,
    string? Tags, int? AcceptedReplyId, int ReplyCount, DateTime CreatedAt);

public sealed record ChatForumReplyDto(int Id, int TopicId, int AuthorId, string Content, int? ParentReplyId,
    bool IsAccepted, DateTime CreatedAt);

public sealed record ChatForumThreadDto(ChatForumTopicDto Topic, List<ChatForumReplyDto> Replies);

/// <summary>Son N günün mesaj sayıları.</summary>
public sealed record ChatStatsDto(int Days, int MessageCount, int ActiveUserCount, List<ChatDayCount> ByDay);

/// <summary>
/// One entry of ByDay: a date and the number of messages counted for it.
/// </summary>
public sealed record ChatDayCount(DateTime Date, int Count);
