/*
 * Gives the messaging code its persistence surface: tracked sets for channels, members, messages,
 * pins, translations, polls, votes, bookmarks and forum entries, a read-only query over people,
 * and a save call that writes all pending changes.
 */
using Microsoft.EntityFrameworkCore;
using Dravidor.Messaging.Domain;

namespace Dravidor.Messaging.Abstractions;

public interface IMessagingDbContext
{
    DbSet<ChatChannel> ChatChannels { get; }
    DbSet<ChatChannelMember> ChatChannelMembers { get; }
    DbSet<ChatMessage> ChatMessages { get; }
    DbSet<PinnedMessage> PinnedMessages { get; }
    DbSet<MessageTranslation> MessageTranslations { get; }
    DbSet<ChatPoll> ChatPolls { get; }
    DbSet<ChatPollOption> ChatPollOptions { get; }
    DbSet<ChatPollVote> ChatPollVotes { get; }
    DbSet<ChatBookmark> ChatBookmarks { get; }
    DbSet<ChatForumTopic> ChatForumTopics { get; }
    DbSet<ChatForumReply> ChatForumReplies { get; }
    IQueryable<MessagingPerson> MessagingPeople { get; }
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
