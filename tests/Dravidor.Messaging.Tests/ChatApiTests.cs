/*
 * End-to-end tests drive the chat HTTP API through a MessagingHost, with clients signed in as
 * users 1, 2 and 3, and check status codes and the JSON under each response's data property. xUnit
 * makes a new class instance for every test, so every test starts on its own SQLite file, and
 * Dispose deletes that file. The constructor swaps the host's IMessagingNotifier for a
 * RecordingNotifier before any client exists, so the mention test can inspect the notifications
 * that were raised. Most tests create a channel as user 1, act as a member and as the outsider
 * user 3, then read the state back.
 */
using Dravidor.Messaging.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Dravidor.Messaging.Tests;

public class ChatApiTests : IDisposable
{
    /// <summary>
    /// Registered as a singleton in the host, so this one instance sees every notification sent
    /// during the test.
    /// </summary>
    private readonly RecordingNotifier _notifier = new();
    private readonly MessagingHost _host;
    private readonly HttpClient _ayse, _mehmet, _zeynep;

    public ChatApiTests()
    {
        // The override is handed in before As calls CreateClient, because the factory builds its
        // host on first use and applies ConfigureWebHost only then.
        _host = new MessagingHost(s => s.AddSingleton<IMessagingNotifier>(_notifier));
        (_ayse, _mehmet, _zeynep) = (_host.As(1), _host.As(2), _host.As(3));
    }

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task Member_reads_back_a_message_with_the_senders_name()
    {
        // User 1 creates the channel and lists users 2 and 3 as members, so user 2 reads as a
        // plain member, not the owner.
        var channel = await _ayse.CreateChannel("Proje", 2, 3);
        await _ayse.Send(channel, "Merhaba ekip");

        var messages = await _mehmet.Messages(channel);

        var msg = Assert.Single(messages.EnumerateArray());
        Assert.Equal("Merhaba ekip", msg.GetProperty("content").GetString());
        // senderName is not sent by the client; it comes from the seeded user data for user 1.
        Assert.Equal("Ayşe Yılmaz", msg.GetProperty("senderName").GetString());
    }

    [Fact]
    public async Task Archived_channel_leaves_the_list_and_shows_under_archived()
    {
        var channel = await _ayse.CreateChannel("Arşivlik", 2);
        // A plain member may not archive and gets 403; only the owner's call below goes through.
        await _mehmet.PostAsync($"/api/chat/channels/{channel}/archive", null).Data(403);

        var archived = await _ayse.PostAsync($"/api/chat/channels/{channel}/archive", null).Data();

        Assert.True(archived.GetProperty("isArchived").GetBoolean());
        // An archived channel drops out of the default list for every member, not only for the
        // user who archived it.
        Assert.DoesNotContain(channel, (await _mehmet.GetAsync("/api/chat/channels").Data()).Ids());
        var archivedList = await _mehmet.GetAsync("/api/chat/channels?archived=true").Data();
        // ownerUserId is still 1 in the archived view, so archiving leaves ownership unchanged.
        Assert.Equal(1, archivedList.Find(channel).GetProperty("ownerUserId").GetInt32());
        Assert.True(archivedList.Find(channel).GetProperty("isArchived").GetBoolean());
        // A second archive call by the owner clears the flag, and the channel comes back into the
        // default list.
        await _ayse.PostAsync($"/api/chat/channels/{channel}/archive", null).Data();
        Assert.Contains(channel, (await _mehmet.GetAsync("/api/chat/channels").Data()).Ids());
    }

    [Fact]
    public async Task Create_refuses_a_taken_name_and_returns_the_existing_dm()
    {
        await _ayse.CreateChannel("Satış", 2);
        // The name check ignores case and surrounding spaces: " satış " clashes with "Satış" and
        // gives 409.
        await _mehmet.Post("/api/chat/channels", new { name = " satış ", type = "group" }).Data(409);

        // A dm needs no name; the same pair asked for from the other side returns the existing
        // channel id rather than a new channel.
        var dm = await _ayse.Post("/api/chat/channels", new { type = "dm", memberIds = new[] { 2 } }).Data();
        var again = await _mehmet.Post("/api/chat/channels", new { type = "dm", memberIds = new[] { 1 } }).Data();

        Assert.Equal(dm.GetProperty("id").GetInt32(), again.GetProperty("id").GetInt32());
    }

    [Fact]
    public async Task Messages_are_paged_by_before_and_refused_to_non_members()
    {
        var channel = await _ayse.CreateChannel("Sayfa", 2);
        var ids = new[] { await _ayse.Send(channel, "1"), await _ayse.Send(channel, "2"), await _ayse.Send(channel, "3") };

        // limit=2 returns the newest two messages oldest first, so last holds messages 2 and 3,
        // and last[0].createdAt becomes the paging cursor.
        var last = await _mehmet.GetAsync($"/api/chat/channels/{channel}/messages?limit=2").Data();
        var before = last[0].GetProperty("createdAt").GetString();
        // before= returns only messages older than the cursor; of three messages only the first is
        // older than message 2.
        var older = await _mehmet.GetAsync($"/api/chat/channels/{channel}/messages?before={before}").Data();

        Assert.Equal(ids[1..], last.Ids());
        Assert.Equal(ids[..1], older.Ids());
        // User 3 is not a member, so reading the messages is refused with 403.
        await _zeynep.GetAsync($"/api/chat/channels/{channel}/messages").Data(403);
    }

    [Fact]
    public async Task Send_notifies_mentioned_members_and_refuses_system_messages()
    {
        var channel = await _ayse.CreateChannel("Anma", 2);

        // The mentions name users 2, 3 and the sender 1, but only user 2 is notified: user 3 is
        // not in the channel and the sender is left out.
        await _ayse.Post($"/api/chat/channels/{channel}/messages", new { content = "@Mehmet @Zeynep", mentionedUserIds = new[] { 2, 3, 1 } }).Data();
        // A client-sent system message is refused with 400, while the server itself posts system
        // messages when a member is added.
        await _ayse.Post($"/api/chat/channels/{channel}/messages", new { content = "x", messageType = "system" }).Data(400);
        await _zeynep.Post($"/api/chat/channels/{channel}/messages", new { content = "x" }).Data(403);

        // The queue holds exactly one entry, so neither the refused posts nor the mentions of
        // users 3 and 1 raised a notification.
        Assert.Equal([(2, "chat_mention")], _notifier.Sent);
        var list = await _ayse.GetAsync("/api/chat/channels").Data();
        // The channel list carries a preview of the latest accepted message; the refused posts did
        // not replace it.
        Assert.Equal("@Mehmet @Zeynep", list.Find(channel).GetProperty("lastMessage").GetProperty("content").GetString());
    }

    [Fact]
    public async Task Edit_changes_only_own_message()
    {
        var channel = await _ayse.CreateChannel("Düzen", 2);
        var id = await _ayse.Send(channel, "ilk");

        // An edit of someone else's message answers 404, not 403.
        await _mehmet.PutAsJsonAsync($"/api/chat/messages/{id}", new { content = "başkası" }).Data(404);
        var edited = await _ayse.PutAsJsonAsync($"/api/chat/messages/{id}", new { content = "son" }).Data();

        Assert.True(edited.GetProperty("isEdited").GetBoolean());
        // Other members see the new content when they read the messages again.
        Assert.Equal("son", (await _mehmet.Messages(channel)).Find(id).GetProperty("content").GetString());
    }

    [Fact]
    public async Task Delete_removes_own_message_only()
    {
        var channel = await _ayse.CreateChannel("Silme", 2);
        var id = await _ayse.Send(channel, "silinecek");

        // As with edits, deleting another user's message gives 404.
        await _mehmet.DeleteAsync($"/api/chat/messages/{id}").Data(404);
        await _ayse.DeleteAsync($"/api/chat/messages/{id}").Data();

        // The deleted message is gone from the list entirely, not shown as a placeholder.
        Assert.Empty((await _mehmet.Messages(channel)).EnumerateArray());
    }

    [Fact]
    public async Task Pin_toggles_and_the_pinned_list_shows_it()
    {
        var channel = await _ayse.CreateChannel("Pin", 2);
        var id = await _ayse.Send(channel, "önemli");

        // Any member may pin, not only the author: user 2 pins user 1's message.
        var pinned = await _mehmet.PostAsync($"/api/chat/messages/{id}/pin", null).Data();
        var list = await _ayse.GetAsync($"/api/chat/channels/{channel}/pinned").Data();

        Assert.True(pinned.GetProperty("isPinned").GetBoolean());
        Assert.True(Assert.Single(list.EnumerateArray()).GetProperty("isPinned").GetBoolean());
        await _zeynep.GetAsync($"/api/chat/channels/{channel}/pinned").Data(403);
        // A second pin call from the same member unpins the message, which empties the pinned
        // list.
        await _mehmet.PostAsync($"/api/chat/messages/{id}/pin", null).Data();
        Assert.Empty((await _ayse.GetAsync($"/api/chat/channels/{channel}/pinned").Data()).EnumerateArray());
    }

    [Fact]
    public async Task React_adds_and_a_second_react_removes()
    {
        var channel = await _ayse.CreateChannel("Tepki", 2);
        var id = await _ayse.Send(channel, "harika");

        // reactions maps each emoji to the ids of the users who reacted, and the same emoji from
        // the same user a second time removes it.
        await _mehmet.Post($"/api/chat/messages/{id}/react", new { emoji = "👍" }).Data();
        var reactions = (await _ayse.Messages(channel)).Find(id).GetProperty("reactions");
        await _mehmet.Post($"/api/chat/messages/{id}/react", new { emoji = "👍" }).Data();

        // reactions was read between the two calls, so it shows the state after the first
        // reaction: user 2 alone.
        Assert.Equal([2], reactions.GetProperty("👍").EnumerateArray().Select(x => x.GetInt32()));
        // When the last user removes a reaction, the emoji key is dropped and the object is left
        // empty.
        Assert.Empty((await _ayse.Messages(channel)).Find(id).GetProperty("reactions").EnumerateObject());
    }

    [Fact]
    public async Task Readers_show_who_marked_the_channel_read()
    {
        var channel = await _ayse.CreateChannel("Okuma", 2, 3);
        var id = await _ayse.Send(channel, "okundu mu?");

        // Marking the channel read records a read time for user 2 only.
        await _mehmet.PostAsync($"/api/chat/channels/{channel}/read", null).Data();
        var readers = await _ayse.GetAsync($"/api/chat/messages/{id}/readers").Data();

        var readAt = readers.EnumerateArray().ToDictionary(r => r.GetProperty("userId").GetInt32(), r => r.GetProperty("readAt").ValueKind);
        // readers also lists members who have not read: user 2 gets a string readAt, user 3 gets
        // null.
        Assert.Equal(System.Text.Json.JsonValueKind.String, readAt[2]);
        Assert.Equal(System.Text.Json.JsonValueKind.Null, readAt[3]);
        // The read call on an unknown channel id gives 404.
        await _zeynep.PostAsync("/api/chat/channels/999/read", null).Data(404);
        // User 4 is not in the channel, so asking for the readers gives 404.
        await _host.As(4).GetAsync($"/api/chat/messages/{id}/readers").Data(404);
    }

    [Fact]
    public async Task Search_folds_case_and_dotless_i_within_my_channels()
    {
        var mine = await _ayse.CreateChannel("Arama", 2);
        // User 3's own channel holds a matching message, but user 2 is not a member there, so
        // search must leave it out.
        var other = await _zeynep.CreateChannel("Gizli");
        await _ayse.Send(mine, "ISTANBUL ve ıspanak");
        await _zeynep.Send(other, "istanbul gizli");

        // Query and content are both lowercased and ı becomes i: "Ispanak" folds to "ispanak", and
        // so does "ıspanak", while "ISTANBUL" folds to "istanbul".
        var byCase = await _mehmet.GetAsync("/api/chat/messages/search?query=istanbul").Data();
        var byDotless = await _mehmet.GetAsync("/api/chat/messages/search?query=Ispanak").Data();

        Assert.Equal("ISTANBUL ve ıspanak", Assert.Single(byCase.EnumerateArray()).GetProperty("content").GetString());
        Assert.Single(byDotless.EnumerateArray());
    }

    [Fact]
    public async Task Thread_lists_the_message_and_its_replies()
    {
        var channel = await _ayse.CreateChannel("Konu", 2);
        var parent = await _ayse.Send(channel, "soru");
        // replyToId puts this message into the parent's thread.
        var reply = (await _mehmet.Post($"/api/chat/channels/{channel}/messages", new { content = "cevap", replyToId = parent }).Data()).GetProperty("id").GetInt32();

        var thread = await _ayse.GetAsync($"/api/chat/messages/{parent}/thread").Data();

        // The thread starts with the parent itself, followed by its replies.
        Assert.Equal([parent, reply], thread.Ids());
        // senderTitle is the seeded title of user 2, who wrote the reply.
        Assert.Equal("Yazılım Geliştirici", thread[1].GetProperty("senderTitle").GetString());
        // A non-member gets 404 for the thread.
        await _zeynep.GetAsync($"/api/chat/messages/{parent}/thread").Data(404);
    }

    [Fact]
    public async Task Files_list_carries_the_file_url_and_name()
    {
        var channel = await _ayse.CreateChannel("Dosya", 2);
        // A text message is sent first, so the files list has a message it must skip.
        await _ayse.Send(channel, "metin");
        await _ayse.Post($"/api/chat/channels/{channel}/messages",
            new { content = "rapor", messageType = "file", fileUrl = "/files/rapor.pdf", fileName = "rapor.pdf", fileSize = 1200 }).Data();

        // Only messages of type file appear in the files list.
        var file = Assert.Single((await _mehmet.GetAsync($"/api/chat/channels/{channel}/files").Data()).EnumerateArray());

        Assert.Equal("/files/rapor.pdf", file.GetProperty("fileUrl").GetString());
        Assert.Equal("rapor.pdf", file.GetProperty("fileName").GetString());
        // The message itself also carries fileUrl; index 1 is the file message, since the list is
        // oldest first.
        Assert.Equal("/files/rapor.pdf", (await _mehmet.Messages(channel))[1].GetProperty("fileUrl").GetString());
        await _zeynep.GetAsync($"/api/chat/channels/{channel}/files").Data(403);
    }

    [Fact]
    public async Task Members_lists_names_and_roles()
    {
        var channel = await _ayse.CreateChannel("Üyeler", 2);

        var members = await _mehmet.GetAsync($"/api/chat/channels/{channel}/members").Data();

        // Each member object holds userId, role and the keys adSoyad and rolAdi; the creator's
        // role is admin.
        var byUser = members.EnumerateArray().ToDictionary(m => m.GetProperty("userId").GetInt32());
        Assert.Equal("Ayşe Yılmaz", byUser[1].GetProperty("adSoyad").GetString());
        Assert.Equal("admin", byUser[1].GetProperty("role").GetString());
        Assert.Equal("Yazılım Geliştirici", byUser[2].GetProperty("rolAdi").GetString());
        await _zeynep.GetAsync($"/api/chat/channels/{channel}/members").Data(403);
    }

    [Fact]
    public async Task Adding_a_member_posts_a_readable_system_message()
    {
        var channel = await _ayse.CreateChannel("Ekleme", 2);

        // Adding user 4 posts a system message saying a user was added as an external participant;
        // adding existing member 2 again gives 400.
        await _ayse.Post($"/api/chat/channels/{channel}/members", new { userId = 4 }).Data();
        await _ayse.Post($"/api/chat/channels/{channel}/members", new { userId = 2 }).Data(400);

        // The new member can read the channel at once and sees only the notice, since no one has
        // posted before.
        var notice = Assert.Single((await _host.As(4).Messages(channel)).EnumerateArray());
        Assert.Equal("system", notice.GetProperty("messageType").GetString());
        Assert.Equal("Can Öztürk dış katılımcı olarak eklendi", notice.GetProperty("content").GetString());
        // Member adds to a dm are refused with 400, even when the user is not yet in it.
        var dm = await _ayse.Post("/api/chat/channels", new { name = "Z", type = "dm", memberIds = new[] { 3 } }).Data();
        await _ayse.Post($"/api/chat/channels/{dm.GetProperty("id").GetInt32()}/members", new { userId = 2 }).Data(400);
    }

    [Fact]
    public async Task Only_owner_or_admin_removes_others_but_anyone_leaves()
    {
        var channel = await _ayse.CreateChannel("Çıkarma", 2, 3);

        // A plain member can't remove someone else (403) but may remove themselves, which is how a
        // member leaves.
        await _mehmet.DeleteAsync($"/api/chat/channels/{channel}/members/3").Data(403);
        await _mehmet.DeleteAsync($"/api/chat/channels/{channel}/members/2").Data();
        // The owner may remove any member.
        await _ayse.DeleteAsync($"/api/chat/channels/{channel}/members/3").Data();

        // After both removals, only the owner is left.
        Assert.Equal([1], (await _ayse.GetAsync($"/api/chat/channels/{channel}/members").Data()).Ids("userId"));
    }
}
