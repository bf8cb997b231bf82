using Dravidor.Common.Data;
using Dravidor.Messaging.Abstractions;
using Dravidor.Messaging.Domain;
using Microsoft.EntityFrameworkCore;

namespace Dravidor.Messaging;

/// <summary>
/// Mesajlaşma veri bağlamının soyut tabanı. Kanal, mesaj, anket, yer imi ve
/// forum tablolarını sunar. Uygulama kişi listesini, aktif kullanıcıyı ve
/// kurum bilgisini override ederek sağlar.
/// </summary>
public abstract class MessagingDbContext : DbContext, IMessagingDbContext
{
    protected MessagingDbContext(DbContextOptions options) : base(options) { }

    // Mesajlaşmada görünen kişiler — uygulama sağlar.
    public abstract IQueryable<MessagingPerson> MessagingPeople { get; }
    // Denetim alanları (CreatedBy/UpdatedBy) için aktif kullanıcı kimliği.
    protected abstract int? CurrentUserId { get; }

    public DbSet<ChatChannel> ChatChannels => Set<ChatChannel>();
    public DbSet<ChatChannelMember> ChatChannelMembers => Set<ChatChannelMember>();
    public DbSet<ChatMessage> ChatMessages => Set<ChatMessage>();
    public DbSet<PinnedMessage> PinnedMessages => Set<PinnedMessage>();
    public DbSet<MessageTranslation> MessageTranslations => Set<MessageTranslation>();
    public DbSet<ChatPoll> ChatPolls => Set<ChatPoll>();
    public DbSet<ChatPollOption> ChatPollOptions => Set<ChatPollOption>();
    public DbSet<ChatPollVote> ChatPollVotes => Set<ChatPollVote>();
    public DbSet<ChatBookmark> ChatBookmarks => Set<ChatBookmark>();
    public DbSet<ChatForumTopic> ChatForumTopics => Set<ChatForumTopic>();
    public DbSet<ChatForumReply> ChatForumReplies => Set<ChatForumReply>();

    /// <summary>
    /// Kullanıcının erişebildiği kurum kimlikleri (null = kurum ayrımı yok).
    /// </summary>
    protected virtual IReadOnlyCollection<int>? AccessibleCompanyIds => null;

    // Yeni kurum-kapsamlı kayıtlara basılacak kurum kimliği; uygulama override eder.
    protected virtual int? StampCompanyId => null;

    /// <summary>
    /// The filters read AccessibleCompanyIds from this context instance, so each context applies
    /// its own user's company list.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // Silinmiş kanallar ve erişilemeyen kurumların kanalları gizlenir.
        modelBuilder.Entity<ChatChannel>().HasQueryFilter(c => c.DeletedAt == null
            && (AccessibleCompanyIds == null || c.OrgCompanyId == null
                || AccessibleCompanyIds.Contains(c.OrgCompanyId.Value)));
        // Messages are hidden only when soft-deleted; company access is not checked here.
        modelBuilder.Entity<ChatMessage>().HasQueryFilter(m => m.DeletedAt == null);
    }

    public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        // One timestamp for the whole save, so rows written together share the same CreatedAt,
        // UpdatedAt and DeletedAt.
        var now = DateTime.UtcNow;
        foreach (var entry in ChangeTracker.Entries<IAuditedEntity>())
        {
            switch (entry.State)
            {
                case EntityState.Added:
                    entry.Entity.CreatedAt = now;
                    // A creator set explicitly is kept, while UpdatedBy below is always
                    // overwritten, even with null.
                    entry.Entity.CreatedBy ??= CurrentUserId;
                    break;
                case EntityState.Modified:
                    entry.Entity.UpdatedAt = now;
                    entry.Entity.UpdatedBy = CurrentUserId;
                    break;
            }
        }

        // This runs after the audit loop, so soft-deleted rows get DeletedAt but no UpdatedAt or
        // UpdatedBy.
        foreach (var entry in ChangeTracker.Entries<ISoftDeletable>())
        {
            if (entry.State == EntityState.Deleted)
            {
                // Switching to Modified turns the delete into an update, so the row stays in the
                // table.
                entry.State = EntityState.Modified;
                entry.Entity.DeletedAt = now;
            }
        }

        // Kurum damgası: yeni eklenen ve kurumu boş kayıtlara StampCompanyId yazılır.
        if (StampCompanyId is { } companyId)
        {
            foreach (var entry in ChangeTracker.Entries<ICompanyScoped>())
            {
                if (entry.State == EntityState.Added)
                {
                    // A company set by the caller is kept; without a StampCompanyId nothing is
                    // stamped.
                    entry.Entity.OrgCompanyId ??= companyId;
                }
            }
        }

        return base.SaveChangesAsync(cancellationToken);
    }
}
