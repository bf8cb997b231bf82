/*
 * Tests polls, bookmarks, forum topics, message search, statistics and unread counts through the
 * HTTP API, each test on a fresh MessagingHost with clients for users 1, 2 and 3. User 1 creates
 * every channel, poll and topic here, so user 1 is the creator in the owner-only checks, user 2 is
 * a plain member and user 3 is an outsider. The helpers CreatePoll, Option and Counts read option
 * ids and vote counts out of the poll JSON, so assertions can refer to options by position.
 */
using System.Text.Json;

namespace Dravidor.Messaging.Tests;

public class ChatFeatureApiTests : IDisposable
{
    /// <summary>
    /// Field initializers run for each test instance, so each test gets its own database.
    /// </summary>
    private readonly MessagingHost _host = new();
    private readonly HttpClient _ayse, _mehmet, _zeynep;

    public ChatFeatureApiTests() => (_ayse, _mehmet, _zeynep) = (_host.As(1), _host.As(2), _host.As(3));

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// The third option is a single space and is dropped, so every poll made here has two options
    /// and two vote counts.
    /// </summary>
    private async Task<JsonElement> CreatePoll(int channel, string type = "single", bool anonymous = false, DateTime? expiresAt = null) =>
        await _ayse.Post("/api/chat/polls", new { channelId = channel, question = "Gün?", options = new[] { "Pzt", "Sal", " " }, pollType = type, isAnonymous = anonymous, expiresAt }).Data();

    /// <summary>
    /// Options are picked by position, relying on the API returning them in the order they were
    /// sent.
    /// </summary>
    private static int Option(JsonElement poll, int index) => poll.GetProperty("options")[index].GetProperty("id").GetInt32();

    private static List<int> Counts(JsonElement poll) =>
        poll.GetProperty("options").EnumerateArray().Select(o => o.GetProperty("voteCount").GetInt32()).ToList();

    [Fact]
    public async Task Single_choice_vote_replaces_the_last_one()
    {
        var channel = await _ayse.CreateChannel("Anket", 2);
        var poll = await CreatePoll(channel);
        var id = poll.GetProperty("id").GetInt32();

        await _mehmet.Post($"/api/chat/polls/{id}/vote", new { optionId = Option(poll, 0) }).Data();
        // In a single-choice poll this second vote moves user 2's vote instead of adding one, so
        // the counts end up [0, 1].
        await _mehmet.Post($"/api/chat/polls/{id}/vote", new { optionId = Option(poll, 1) }).Data();
        var results = await _ayse.GetAsync($"/api/chat/polls/{id}/results").Data();

        Assert.Equal([0, 1], Counts(results));
        // A poll that is not anonymous lists the voter ids for each option.
        Assert.Equal([2], results.GetProperty("options")[1].GetProperty("voterIds").EnumerateArray().Select(v => v.GetInt32()));
        // A non-member gets 404 for the results.
        await _zeynep.GetAsync($"/api/chat/polls/{id}/results").Data(404);
    }

    [Fact]
    public async Task Multiple_choice_anonymous_poll_keeps_votes_and_hides_voters()
    {
        var channel = await _ayse.CreateChannel("Çoklu", 2);
        var poll = await CreatePoll(channel, "multiple", anonymous: true);
        var id = poll.GetProperty("id").GetInt32();

        await _mehmet.Post($"/api/chat/polls/{id}/vote", new { optionId = Option(poll, 0) }).Data();
        // In a multiple-choice poll both votes stand, so each option counts 1.
        await _mehmet.Post($"/api/chat/polls/{id}/vote", new { optionId = Option(poll, 1) }).Data();
        var results = await _ayse.GetAsync($"/api/chat/polls/{id}/results").Data();

        Assert.Equal([1, 1], Counts(results));
        // An anonymous poll returns voterIds as null, not as an empty array.
        Assert.All(results.GetProperty("options").EnumerateArray(), o => Assert.Equal(JsonValueKind.Null, o.GetProperty("voterIds").ValueKind));
    }

    [Fact]
    public async Task Votes_are_refused_for_foreign_options_closed_or_expired_polls()
    {
        var channel = await _ayse.CreateChannel("Kurallar", 2);
        var poll = await CreatePoll(channel);
        var other = await CreatePoll(channel);
        var expired = await CreatePoll(channel, expiresAt: DateTime.UtcNow.AddMinutes(-1));
        var id = poll.GetProperty("id").GetInt32();

        // An option id that belongs to another poll is refused with 400.
        await _mehmet.Post($"/api/chat/polls/{id}/vote", new { optionId = Option(other, 0) }).Data(400);
        // Only the creator may close a poll; a member gets 403.
        await _mehmet.PutAsync($"/api/chat/polls/{id}/close", null).Data(403);
        await _ayse.PutAsync($"/api/chat/polls/{id}/close", null).Data();
        // Votes on a closed poll, and on one whose expiresAt has passed, both give 400.
        await _mehmet.Post($"/api/chat/polls/{id}/vote", new { optionId = Option(poll, 0) }).Data(400);
        await _mehmet.Post($"/api/chat/polls/{expired.GetProperty("id")}/vote", new { optionId = Option(expired, 0) }).Data(400);
        // A non-member can't create a poll (403), and a poll with a single option is refused with
        // 400.
        await _zeynep.Post("/api/chat/polls", new { channelId = channel, question = "?", options = new[] { "a", "b" } }).Data(403);
        await _ayse.Post("/api/chat/polls", new { channelId = channel, question = "?", options = new[] { "a" } }).Data(400);
    }

    [Fact]
    public async Task Channel_polls_lists_the_channels_polls()
    {
        var channel = await _ayse.CreateChannel("Liste", 2);
        var first = (await CreatePoll(channel)).GetProperty("id").GetInt32();
        var second = (await CreatePoll(channel, "multiple")).GetProperty("id").GetInt32();
        // A poll in another channel must not show up in this channel's list.
        await CreatePoll(await _ayse.CreateChannel("Başka"));

        var polls = await _mehmet.GetAsync($"/api/chat/polls/channel/{channel}").Data();

        // Order() sorts the ids, so the check does not depend on the order of the list.
        Assert.Equal([first, second], polls.Ids().Order());
        await _zeynep.GetAsync($"/api/chat/polls/channel/{channel}").Data(403);
    }

    [Fact]
    public async Task Bookmarks_are_added_once_listed_by_page_and_removed()
    {
        var channel = await _ayse.CreateChannel("İmler", 2);
        var first = await _ayse.Send(channel, "bir");
        var second = await _ayse.Send(channel, "iki");

        await _mehmet.Post("/api/chat/bookmarks", new { messageId = first, note = "önemli" }).Data();
        await _mehmet.Post("/api/chat/bookmarks", new { messageId = second }).Data();
        // A second bookmark for the same message gives 409, in line with ChatBookmark's unique
        // index on user and message.
        await _mehmet.Post("/api/chat/bookmarks", new { messageId = first }).Data(409);
        // User 3 can't see the message, so bookmarking it answers 404.
        await _zeynep.Post("/api/chat/bookmarks", new { messageId = first }).Data(404);
        // With one item per page, page 2 holds the older bookmark "bir", so the list is newest
        // first.
        var page2 = await _mehmet.GetAsync("/api/chat/bookmarks?page=2&pageSize=1").Data();
        // Removal is keyed by the message id, not by the bookmark id.
        await _mehmet.DeleteAsync($"/api/chat/bookmarks/{first}").Data();

        var bookmark = Assert.Single(page2.EnumerateArray());
        Assert.Equal("bir", bookmark.GetProperty("content").GetString());
        Assert.Equal("önemli", bookmark.GetProperty("note").GetString());
        Assert.Equal([second], (await _mehmet.GetAsync("/api/chat/bookmarks").Data()).Ids("messageId"));
    }

    [Fact]
    public async Task Forum_topic_takes_replies_and_its_author_accepts_an_answer()
    {
        var channel = await _ayse.CreateChannel("Forum", 2);
        var topic = (await _ayse.Post("/api/chat/forum/topics", new { channelId = channel, title = "Derleme", content = "Hata?", tags = "build" }).Data()).GetProperty("id").GetInt32();
        var reply = (await _mehmet.Post($"/api/chat/forum/topics/{topic}/reply", new { content = "Temizle" }).Data()).GetProperty("id").GetInt32();
        // parentReplyId nests this reply under user 2's reply in the same topic.
        await _ayse.Post($"/api/chat/forum/topics/{topic}/reply", new { content = "Olmadı", parentReplyId = reply }).Data();

        // Only the topic's author can accept an answer; the author of the reply gets 403.
        await _mehmet.PutAsync($"/api/chat/forum/replies/{reply}/accept", null).Data(403);
        await _ayse.PutAsync($"/api/chat/forum/replies/{reply}/accept", null).Data();
        var thread = await _mehmet.GetAsync($"/api/chat/forum/topics/{topic}").Data();

        Assert.Equal(reply, thread.GetProperty("topic").GetProperty("acceptedReplyId").GetInt32());
        // The replies come back in creation order, and only the accepted one has isAccepted set.
        Assert.Equal([true, false], thread.GetProperty("replies").EnumerateArray().Select(r => r.GetProperty("isAccepted").GetBoolean()));
        await _zeynep.GetAsync($"/api/chat/forum/topics/{topic}").Data(404);
    }

    [Fact]
    public async Task Forum_refuses_a_parent_reply_of_another_topic_and_pages_topics()
    {
        var channel = await _ayse.CreateChannel("Sayfalı", 2);
        var topics = new List<int>();
        foreach (var title in new[] { "A", "B", "C" })
            topics.Add((await _ayse.Post("/api/chat/forum/topics", new { channelId = channel, title, content = "." }).Data()).GetProperty("id").GetInt32());
        // This reply belongs to topic A.
        var foreign = (await _mehmet.Post($"/api/chat/forum/topics/{topics[0]}/reply", new { content = "x" }).Data()).GetProperty("id").GetInt32();

        // A reply in topic B can't use A's reply as its parent; that gives 400.
        await _mehmet.Post($"/api/chat/forum/topics/{topics[1]}/reply", new { content = "y", parentReplyId = foreign }).Data(400);
        // Topics are listed newest first: with pageSize 2, page 1 holds C and B, so page 2 holds
        // only A.
        var page = await _mehmet.GetAsync($"/api/chat/forum/channel/{channel}?page=2&pageSize=2").Data();

        Assert.Equal([topics[0]], page.Ids());
        // replyCount for A counts its single reply.
        Assert.Equal(1, page[0].GetProperty("replyCount").GetInt32());
        await _zeynep.GetAsync($"/api/chat/forum/channel/{channel}").Data(403);
    }

    [Fact]
    public async Task Search_refuses_an_empty_query_and_keeps_to_the_limit()
    {
        var channel = await _ayse.CreateChannel("Ara", 2);
        for (var i = 0; i < 3; i++) await _ayse.Send(channel, $"Rapor {i}");

        // A query that is just a space (%20) counts as empty and gives 400.
        await _mehmet.GetAsync("/api/chat/search?q=%20").Data(400);
        // limit caps the result at 2 of the 3 matches; "rapor" matches "Rapor" regardless of case.
        var found = await _mehmet.GetAsync("/api/chat/search?q=rapor&limit=2").Data();

        Assert.Equal(2, found.GetArrayLength());
        // A user who shares no channel gets an empty list, not an error.
        Assert.Empty((await _zeynep.GetAsync("/api/chat/search?q=rapor").Data()).EnumerateArray());
    }

    [Fact]
    public async Task Stats_count_messages_and_senders_of_my_channels()
    {
        var channel = await _ayse.CreateChannel("İstatistik", 2);
        await _ayse.Send(channel, "a");
        await _mehmet.Send(channel, "b");
        await _mehmet.Send(channel, "c");
        // User 3's own channel and message lie outside user 2's statistics.
        await _zeynep.Send(await _zeynep.CreateChannel("Diğer"), "d");

        // All three counted messages are sent within moments of each other, so byDay has a single
        // bucket with 3.
        var stats = await _mehmet.GetAsync($"/api/chat/stats?days=7").Data();

        Assert.Equal(3, stats.GetProperty("messageCount").GetInt32());
        // activeUserCount counts distinct senders: users 1 and 2.
        Assert.Equal(2, stats.GetProperty("activeUserCount").GetInt32());
        Assert.Equal(3, Assert.Single(stats.GetProperty("byDay").EnumerateArray()).GetProperty("count").GetInt32());
    }

    [Fact]
    public async Task Unread_count_covers_others_messages_since_my_last_read()
    {
        var first = await _ayse.CreateChannel("Bir", 2);
        var second = await _ayse.CreateChannel("İki", 2);
        await _ayse.Send(first, "a");
        await _ayse.Send(second, "b");
        // User 2's own message is not counted as unread.
        await _mehmet.Send(second, "kendi");

        // One unread message from user 1 in each channel makes 2.
        Assert.Equal(2, (await _mehmet.GetAsync("/api/chat/unread-count").Data()).GetProperty("count").GetInt32());
        await _mehmet.PostAsync($"/api/chat/channels/{first}/read", null).Data();
        // Marking the first channel read clears only its message, which leaves 1.
        Assert.Equal(1, (await _mehmet.GetAsync("/api/chat/unread-count").Data()).GetProperty("count").GetInt32());
    }
}
