using Dravidor.Messaging.Abstractions;
using Dravidor.Messaging.Domain;
using Dravidor.Messaging.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Dravidor.Messaging.Tests;

/// <summary>Kurum ayarları testten verilen, SQLite üzerinde gerçek bir MessagingDbContext.</summary>
public sealed class TestDb(DbContextOptions<TestDb> options) : MessagingDbContext(options)
{
    public int? UserId { get; set; }
    public int? Company { get; set; }
    public IReadOnlyCollection<int>? Companies { get; set; }

    public DbSet<MessagingPerson> People => Set<MessagingPerson>();
    public override IQueryable<MessagingPerson> MessagingPeople => People;
    protected override int? CurrentUserId => UserId;
    protected override int? StampCompanyId => Company;
    protected override IReadOnlyCollection<int>? AccessibleCompanyIds => Companies;
}

/// <summary>Hostun kütüphaneden doğrudan çağırdıkları.</summary>
public class LibraryTests : IDisposable
{
    /// <summary>
    /// An in-memory SQLite database lives only while this connection is open. Every context shares
    /// it, so data written in one context is seen by the others.
    /// </summary>
    private readonly SqliteConnection _connection = new("Data Source=:memory:");

    public LibraryTests()
    {
        _connection.Open();
        using var db = Db();
        // The schema is created once per test class instance, before the seed rows.
        db.Database.EnsureCreated();
        db.People.AddRange(
            new MessagingPerson { Id = 1, FirstName = "Ayşe", LastName = "Yılmaz" },
            new MessagingPerson { Id = 2, FirstName = "Mehmet", LastName = "Demir" },
            new MessagingPerson { Id = 3, FirstName = "Zeynep", LastName = "Kaya" });
        db.SaveChanges();
    }

    public void Dispose() => _connection.Dispose();

    /// <summary>
    /// Each call gives a new context over the same open connection.
    /// </summary>
    private TestDb Db() => new(new DbContextOptionsBuilder<TestDb>().UseSqlite(_connection).Options);

    private static ChatService Chat(TestDb db, int userId, bool admin = false) => new(db, new FixedUser(userId, admin), new RecordingNotifier());

    /// <summary>
    /// The channel is saved first so its generated Id exists before member rows refer to it.
    /// </summary>
    private static ChatChannel Channel(TestDb db, string name, string type = "group", params (int UserId, string Role)[] members)
    {
        var channel = new ChatChannel { Name = name, Type = type };
        db.ChatChannels.Add(channel);
        db.SaveChangesAsync().Wait();
        foreach (var (userId, role) in members)
            db.ChatChannelMembers.Add(new ChatChannelMember { ChannelId = channel.Id, UserId = userId, Role = role });
        db.SaveChangesAsync().Wait();
        return channel;
    }

    private static ChatMessage Message(TestDb db, int channelId, int senderId, string content)
    {
        var msg = new ChatMessage { ChannelId = channelId, SenderId = senderId, Content = content };
        db.ChatMessages.Add(msg);
        db.SaveChangesAsync().Wait();
        return msg;
    }

    [Fact]
    public async Task SaveChanges_stamps_audit_fields_and_soft_deletes()
    {
        using var db = Db();
        db.UserId = 5;
        var channel = Channel(db, "Denetim");
        var msg = Message(db, channel.Id, 1, "x");
        // The insert was stamped by user 5. The update and delete below are stamped by user 6.
        db.UserId = 6;
        channel.Description = "değişti";
        db.ChatMessages.Remove(msg);
        await db.SaveChangesAsync();

        Assert.Equal((5, 6), (channel.CreatedBy, channel.UpdatedBy));
        Assert.NotEqual(default, channel.CreatedAt);
        // Remove only soft-deletes: the query filter hides the row, but it remains with DeletedAt
        // set.
        Assert.False(await db.ChatMessages.AnyAsync(m => m.Id == msg.Id));
        Assert.NotNull((await db.ChatMessages.IgnoreQueryFilters().SingleAsync(m => m.Id == msg.Id)).DeletedAt);
    }

    [Fact]
    public async Task SaveChanges_stamps_the_company_and_the_filter_hides_other_companies()
    {
        using var db = Db();
        db.Company = 7;
        var own = Channel(db, "Yedi");
        // With no stamp company the row keeps a null company; an explicit 8 is left as given.
        db.Company = null;
        var shared = Channel(db, "Ortak");
        db.ChatChannels.Add(new ChatChannel { Name = "Sekiz", OrgCompanyId = 8 });
        await db.SaveChangesAsync();

        using var reader = Db();
        reader.Companies = [7];

        Assert.Equal(7, own.OrgCompanyId);
        // A reader limited to company 7 sees its own and company-less channels but not company
        // 8's.
        Assert.Equal(["Ortak", "Yedi"], await reader.ChatChannels.Select(c => c.Name).OrderBy(n => n).ToListAsync());
        Assert.Null(shared.OrgCompanyId);
    }

    [Fact]
    public async Task AvailableNameAsync_suffixes_taken_names_ignoring_dms_and_archived()
    {
        using var db = Db();
        Channel(db, "Genel");
        // Matching ignores case and surrounding spaces, so "genel (2) " takes suffix 2 and " Genel
        // " becomes "Genel (3)".
        Channel(db, "genel (2) ");
        Channel(db, "Satış", "dm");
        db.ChatChannels.Add(new ChatChannel { Name = "Arşiv", IsArchived = true });
        await db.SaveChangesAsync();

        Assert.Equal("Genel (3)", await ChannelNames.AvailableNameAsync(db, " Genel "));
        // DM and archived channel names never count as taken.
        Assert.Equal("Satış", await ChannelNames.AvailableNameAsync(db, "Satış"));
        Assert.Equal("Arşiv", await ChannelNames.AvailableNameAsync(db, "Arşiv"));
    }

    [Fact]
    public async Task EnsureCompanyChannelAsync_creates_the_general_channel_once()
    {
        using var db = Db();

        // The general channel is created only once. Each call adds the user once, so the members
        // end as [1, 2].
        var first = await ChatService.EnsureCompanyChannelAsync(db, 1);
        var second = await ChatService.EnsureCompanyChannelAsync(db, 2);
        await ChatService.EnsureCompanyChannelAsync(db, 1);

        Assert.Equal(first, second);
        Assert.Equal(ChatChannelType.General, (await db.ChatChannels.SingleAsync()).Type);
        Assert.Equal([1, 2], await db.ChatChannelMembers.Where(m => m.ChannelId == first).Select(m => m.UserId).OrderBy(u => u).ToListAsync());
    }

    [Fact]
    public async Task GetAccessibleChannelsAsync_lists_my_and_public_channels_newest_first()
    {
        using var db = Db();
        var mine = Channel(db, "Benim", "group", (1, "member"), (2, "member"));
        var dm = Channel(db, "Mehmet", "dm", (1, "member"), (2, "member"));
        db.ChatChannels.Add(new ChatChannel { Name = "Açık", IsPublic = true });
        db.ChatChannels.Add(new ChatChannel { Name = "Gizli", IsPrivate = true });
        await db.SaveChangesAsync();
        await Chat(db, 2).SendMessageAsync(mine.Id, new() { Content = "son söz" });

        var channels = await Chat(db, 1).GetAccessibleChannelsAsync(1);

        // The channel with the latest message comes first. The public channel shows without
        // membership, and the private one without membership is left out.
        Assert.Equal(["Benim", "Açık", "Mehmet"], channels.Select(c => c.Name));
        Assert.Equal("son söz", channels[0].LastMessage!.Content);
        // User 2's message is unread for user 1.
        Assert.Equal(1, channels[0].UnreadCount);
        Assert.Equal(2, channels.Single(c => c.Id == dm.Id).DmPartnerId);
    }

    [Fact]
    public async Task GetChannelMessagesAsync_reports_who_read_each_message()
    {
        using var db = Db();
        var channel = Channel(db, "Okuma", "group", (1, "member"), (2, "member"), (3, "member"));
        var msg = Message(db, channel.Id, 1, "okundu mu");
        await Chat(db, 2).MarkAsReadAsync(channel.Id, 2);

        var dto = Assert.Single(await Chat(db, 3).GetChannelMessagesAsync(channel.Id));

        Assert.Equal((msg.Id, "Ayşe Yılmaz"), (dto.Id, dto.SenderName));
        // Three members minus the sender give a RecipientCount of 2; only user 2 has marked it
        // read.
        Assert.Equal([2], dto.ReadBy!);
        Assert.Equal(2, dto.RecipientCount);
    }

    [Fact]
    public async Task EditMessageCheckedAsync_refuses_another_users_message()
    {
        using var db = Db();
        var channel = Channel(db, "Düzen", "group", (1, "member"), (2, "member"));
        var msg = Message(db, channel.Id, 1, "ilk");

        var refused = await Chat(db, 2).EditMessageCheckedAsync(msg.Id, "başkası");
        var edited = await Chat(db, 1).EditMessageCheckedAsync(msg.Id, "son");

        Assert.Equal(403, refused.StatusCode);
        Assert.True(edited.Success && edited.Data!.IsEdited && edited.Data.Content == "son");
    }

    [Fact]
    public async Task DeleteChannelAsync_is_for_the_owner_and_never_for_the_general_channel()
    {
        using var db = Db();
        var channel = Channel(db, "Silinecek", "group", (1, "owner"), (2, "admin"));
        Message(db, channel.Id, 1, "x");
        var general = await ChatService.EnsureCompanyChannelAsync(db, 1);

        // The admin role does not allow deleting a channel; owner does. The general channel is
        // refused with 400 even for a site admin.
        Assert.Equal(403, (await Chat(db, 2).DeleteChannelAsync(channel.Id)).StatusCode);
        Assert.True((await Chat(db, 1).DeleteChannelAsync(channel.Id)).Success);
        Assert.Equal(400, (await Chat(db, 1, admin: true).DeleteChannelAsync(general)).StatusCode);

        Assert.False(await db.ChatChannels.AnyAsync(c => c.Id == channel.Id));
        Assert.False(await db.ChatMessages.AnyAsync(m => m.ChannelId == channel.Id));
        Assert.False(await db.ChatChannelMembers.AnyAsync(m => m.ChannelId == channel.Id));
    }

    [Fact]
    public async Task LeaveDmsAsync_removes_only_the_users_dm_memberships()
    {
        using var db = Db();
        var group = Channel(db, "Grup", "group", (1, "member"), (2, "member"));
        var dm = Channel(db, "Mehmet", "dm", (1, "member"), (2, "member"));

        var left = await ChatService.LeaveDmsAsync(db, 1);

        // The return value is the number of memberships removed. The other member's DM row stays.
        Assert.Equal(1, left);
        Assert.Equal([group.Id], await db.ChatChannelMembers.Where(m => m.UserId == 1).Select(m => m.ChannelId).ToListAsync());
        Assert.True(await db.ChatChannelMembers.AnyAsync(m => m.ChannelId == dm.Id && m.UserId == 2));
    }

    [Fact]
    public async Task EnsureKisiSohbetiOlusturAsync_rejoins_a_dm_named_after_the_user()
    {
        using var db = Db();
        var dm = Channel(db, "Mehmet Demir", "dm", (1, "member"));
        Channel(db, "Başkası", "dm", (1, "member"));

        // The DM named after user 2's full name gets user 2 added; the other DM is untouched. A
        // second call adds nothing and returns 0.
        var added = await Chat(db, 1).EnsureKisiSohbetiOlusturAsync(2, db);

        Assert.Equal(1, added);
        Assert.True(await db.ChatChannelMembers.AnyAsync(m => m.ChannelId == dm.Id && m.UserId == 2));
        Assert.Equal(0, await Chat(db, 1).EnsureKisiSohbetiOlusturAsync(2, db));
    }

    [Fact]
    public async Task Reader_lists_put_readers_first_and_hide_messages_from_non_members()
    {
        using var db = Db();
        var channel = Channel(db, "Okurlar", "group", (1, "member"), (2, "member"), (3, "member"));
        var msg = Message(db, channel.Id, 1, "kim okudu");
        await Chat(db, 3).MarkAsReadAsync(channel.Id, 3);
        using var other = Db();
        var outsider = Channel(other, "Dış", "group", (3, "member"));

        var details = await Chat(db, 1).GetMessageReaderDetailsAsync(msg.Id);
        var receipts = await Chat(db, 1).GetMessageReceiptsAsync(msg.Id);

        // Readers come before non-readers, and the sender is not listed.
        Assert.Equal([("Zeynep Kaya", true), ("Mehmet Demir", false)], details.Select(r => (r.Name, r.ReadAt.HasValue)));
        Assert.Equal(details, receipts.Data!);
        // User 2 is not in that channel, so receipts give 404.
        Assert.Equal(404, (await Chat(db, 2).GetMessageReceiptsAsync(Message(other, outsider.Id, 3, "?").Id)).StatusCode);
    }
}
