using Dravidor.Messaging.Abstractions;
using Dravidor.Messaging.Contracts;
using Dravidor.Messaging.Domain;
using Dravidor.Results;
using Microsoft.EntityFrameworkCore;

namespace Dravidor.Messaging.Services;

/// <summary>
/// Sohbetin ek özellikleri — anket, yer imi, forum, arama, istatistik ve okunmamış sayısı.
/// </summary>
public class ChatFeatureService
{
    private readonly IMessagingDbContext _db;
    private readonly IMessagingCurrentUser _currentUser;
    private readonly ChatService _chat;

    public ChatFeatureService(IMessagingDbContext db, IMessagingCurrentUser currentUser, ChatService chat)
    {
        _db = db;
        _currentUser = currentUser;
        _chat = chat;
    }

    // ANKETLER

    /// <summary>Kanalda anket açar; "single" tek, "multiple" çok seçimli.</summary>
    public async Task<Result<ChatPollDto>> CreatePollAsync(int channelId, int userId, string question, List<string> options,
        string pollType, bool isAnonymous, DateTime? expiresAt)
    {
        if (!await _chat.HasChannelAccessAsync(channelId, userId))
            return Result<ChatPollDto>.Fail("Bu kanala erişiminiz yok", 403);
        var secenekler = options.Select(o => o.Trim()).Where(o => o.Length > 0).ToList();
        if (string.IsNullOrWhiteSpace(question) || secenekler.Count < 2)
            return Result<ChatPollDto>.Fail("Anket bir soru ve en az iki seçenek ister", 400);
        if (pollType != "single" && pollType != "multiple")
            return Result<ChatPollDto>.Fail("Anket türü 'single' ya da 'multiple' olmalı", 400);

        var poll = new ChatPoll
        {
            ChannelId = channelId,
            CreatedBy = userId,
            Question = question.Trim(),
            PollType = pollType,
            IsAnonymous = isAnonymous,
            ExpiresAt = expiresAt
        };
        _db.ChatPolls.Add(poll);
        await _db.SaveChangesAsync();
        foreach (var text in secenekler)
            _db.ChatPollOptions.Add(new ChatPollOption { PollId = poll.Id, Text = text });
        await _db.SaveChangesAsync();

        return await GetPollResultsAsync(poll.Id);
    }

    /// <summary>Oy verir; tek seçimli ankette yeni oy öncekinin yerine geçer.</summary>
    public async Task<Result<bool>> VotePollAsync(int pollId, int optionId, int userId)
    {
        var poll = await _db.ChatPolls.FirstOrDefaultAsync(p => p.Id == pollId);
        if (poll == null || !await _chat.HasChannelAccessAsync(poll.ChannelId, userId))
            return Result<bool>.Fail("Anket bulunamadı", 404);
        if (poll.IsClosed || poll.ExpiresAt <= DateTime.UtcNow)
            return Result<bool>.Fail("Anket oylamaya kapalı", 400);
        if (!await _db.ChatPollOptions.AnyAsync(o => o.Id == optionId && o.PollId == pollId))
            return Result<bool>.Fail("Seçenek bu ankete ait değil", 400);

        var oylar = await _db.ChatPollVotes.Where(v => v.PollId == pollId && v.UserId == userId).ToListAsync();
        if (oylar.Any(v => v.OptionId == optionId)) return Result<bool>.Ok(true);
        if (poll.PollType == "single") _db.ChatPollVotes.RemoveRange(oylar);

        _db.ChatPollVotes.Add(new ChatPollVote { PollId = pollId, OptionId = optionId, UserId = userId });
        await _db.SaveChangesAsync();
        return Result<bool>.Ok(true);
    }

    /// <summary>Anketi kapatır — yalnız açan kapatabilir.</summary>
    public async Task<Result<bool>> ClosePollAsync(int pollId, int userId)
    {
        var poll = await _db.ChatPolls.FirstOrDefaultAsync(p => p.Id == pollId);
        if (poll == null) return Result<bool>.Fail("Anket bulunamadı", 404);
        if (poll.CreatedBy != userId) return Result<bool>.Fail("Anketi yalnız açan kapatabilir", 403);

        poll.IsClosed = true;
        await _db.SaveChangesAsync();
        return Result<bool>.Ok(true);
    }

    /// <summary>Seçenek başına oy sayıları; anonim ankette oy verenler gösterilmez.</summary>
    public async Task<Result<ChatPollDto>> GetPollResultsAsync(int pollId)
    {
        var polls = await PollDtosAsync(_db.ChatPolls.Where(p => p.Id == pollId));
        return polls.Count == 0 || !await _chat.HasChannelAccessAsync(polls[0].ChannelId, _currentUser.UserId ?? 0)
            ? Result<ChatPollDto>.Fail("Anket bulunamadı", 404)
            : Result<ChatPollDto>.Ok(polls[0]);
    }

    /// <summary>Kanalın anketleri, yeniden eskiye.</summary>
    public async Task<Result<List<ChatPollDto>>> GetChannelPollsAsync(int channelId) =>
        !await _chat.HasChannelAccessAsync(channelId, _currentUser.UserId ?? 0)
            ? Result<List<ChatPollDto>>.Fail("Bu kanala erişiminiz yok", 403)
            : Result<List<ChatPollDto>>.Ok(await PollDtosAsync(_db.ChatPolls.Where(p => p.ChannelId == channelId)));

    private async Task<List<ChatPollDto>> PollDtosAsync(IQueryable<ChatPoll> query)
    {
        var polls = await query.OrderByDescending(p => p.CreatedAt).ToListAsync();
        var ids = polls.Select(p => p.Id).ToList();
        var options = await _db.ChatPollOptions.Where(o => ids.Contains(o.PollId)).OrderBy(o => o.Id).ToListAsync();
        var votes = await _db.ChatPollVotes.Where(v => ids.Contains(v.PollId)).ToListAsync();
        var now = DateTime.UtcNow;

        return polls.Select(p => new ChatPollDto(p.Id, p.ChannelId, p.CreatedBy, p.Question, p.PollType, p.IsAnonymous,
            p.IsClosed || p.ExpiresAt <= now, p.ExpiresAt, votes.Count(v => v.PollId == p.Id),
            options.Where(o => o.PollId == p.Id).Select(o => new ChatPollOptionDto(o.Id, o.Text,
                votes.Count(v => v.OptionId == o.Id),
                p.IsAnonymous ? null : votes.Where(v => v.OptionId == o.Id).Select(v => v.UserId).ToList())).ToList())).ToList();
    }

    // YER İMLERİ

    /// <summary>Mesajı yer imlerine ekler; aynı mesaj bir kez eklenir.</summary>
    public async Task<Result<ChatBookmarkDto>> BookmarkMessageAsync(int userId, int messageId, string? note)
    {
        var msg = await _db.ChatMessages.AsNoTracking().FirstOrDefaultAsync(m => m.Id == messageId);
        if (msg == null || !await _chat.HasChannelAccessAsync(msg.ChannelId, userId))
            return Result<ChatBookmarkDto>.Fail("Mesaj bulunamadı", 404);
        if (await _db.ChatBookmarks.AnyAsync(b => b.UserId == userId && b.MessageId == messageId))
            return Result<ChatBookmarkDto>.Fail("Mesaj zaten yer imlerinizde", 409);

        var bookmark = new ChatBookmark { UserId = userId, MessageId = messageId, Note = note };
        _db.ChatBookmarks.Add(bookmark);
        await _db.SaveChangesAsync();
        return Result<ChatBookmarkDto>.Ok(new ChatBookmarkDto(bookmark.Id, msg.Id, msg.ChannelId, bookmark.Note,
            bookmark.CreatedAt, msg.Content, msg.SenderId, msg.CreatedAt));
    }

    /// <summary>Mesajı kullanıcının yer imlerinden çıkarır.</summary>
    public async Task<Result<bool>> RemoveBookmarkAsync(int userId, int messageId)
    {
        var bookmark = await _db.ChatBookmarks.FirstOrDefaultAsync(b => b.UserId == userId && b.MessageId == messageId);
        if (bookmark == null) return Result<bool>.Fail("Yer imi bulunamadı", 404);

        _db.ChatBookmarks.Remove(bookmark);
        await _db.SaveChangesAsync();
        return Result<bool>.Ok(true);
    }

    /// <summary>Kullanıcının yer imleri, gösterdikleri mesajla, sayfa sayfa (yeniden eskiye).</summary>
    public async Task<Result<List<ChatBookmarkDto>>> GetBookmarksAsync(int userId, int page, int pageSize)
    {
        (page, pageSize) = Sayfa(page, pageSize);
        var list = await _db.ChatBookmarks
            .Where(b => b.UserId == userId)
            .Join(_db.ChatMessages, b => b.MessageId, m => m.Id, (b, m) => new { b, m })
            .OrderByDescending(x => x.b.CreatedAt).ThenByDescending(x => x.b.Id)
            .Skip((page - 1) * pageSize).Take(pageSize)
            .Select(x => new ChatBookmarkDto(x.b.Id, x.m.Id, x.m.ChannelId, x.b.Note, x.b.CreatedAt,
                x.m.Content, x.m.SenderId, x.m.CreatedAt))
            .ToListAsync();
        return Result<List<ChatBookmarkDto>>.Ok(list);
    }

    // FORUM

    /// <summary>Kanalda forum konusu açar.</summary>
    public async Task<Result<ChatForumTopicDto>> CreateForumTopicAsync(int channelId, int userId, string title, string content, string? tags)
    {
        if (!await _chat.HasChannelAccessAsync(channelId, userId))
            return Result<ChatForumTopicDto>.Fail("Bu kanala erişiminiz yok", 403);
        if (string.IsNullOrWhiteSpace(title))
            return Result<ChatForumTopicDto>.Fail("Konu başlığı boş olamaz", 400);

        var topic = new ChatForumTopic { ChannelId = channelId, AuthorId = userId, Title = title.Trim(), Content = content, Tags = tags };
        _db.ChatForumTopics.Add(topic);
        await _db.SaveChangesAsync();
        return Result<ChatForumTopicDto>.Ok(TopicDto(topic, 0));
    }

    /// <summary>Konuya (ya da konudaki bir yanıta) yanıt yazar.</summary>
    public async Task<Result<ChatForumReplyDto>> ReplyToTopicAsync(int topicId, int userId, string content, int? parentReplyId)
    {
        var topic = await _db.ChatForumTopics.AsNoTracking().FirstOrDefaultAsync(t => t.Id == topicId);
        if (topic == null || !await _chat.HasChannelAccessAsync(topic.ChannelId, userId))
            return Result<ChatForumReplyDto>.Fail("Konu bulunamadı", 404);
        if (string.IsNullOrWhiteSpace(content))
            return Result<ChatForumReplyDto>.Fail("Yanıt boş olamaz", 400);
        if (parentReplyId.HasValue
            && !await _db.ChatForumReplies.AnyAsync(r => r.Id == parentReplyId && r.TopicId == topicId))
            return Result<ChatForumReplyDto>.Fail("Yanıtlanan yanıt bu konuya ait değil", 400);

        var reply = new ChatForumReply { TopicId = topicId, AuthorId = userId, Content = content, ParentReplyId = parentReplyId };
        _db.ChatForumReplies.Add(reply);
        await _db.SaveChangesAsync();
        return Result<ChatForumReplyDto>.Ok(ReplyDto(reply, null));
    }

    /// <summary>Yanıtı konunun cevabı olarak seçer — yalnız konuyu açan seçebilir.</summary>
    public async Task<Result<bool>> MarkAsAnswerAsync(int replyId, int userId)
    {
        var reply = await _db.ChatForumReplies.AsNoTracking().FirstOrDefaultAsync(r => r.Id == replyId);
        var topic = reply == null ? null : await _db.ChatForumTopics.FirstOrDefaultAsync(t => t.Id == reply.TopicId);
        if (topic == null) return Result<bool>.Fail("Yanıt bulunamadı", 404);
        if (topic.AuthorId != userId) return Result<bool>.Fail("Cevabı yalnız konuyu açan seçebilir", 403);

        topic.AcceptedReplyId = replyId;
        await _db.SaveChangesAsync();
        return Result<bool>.Ok(true);
    }

    /// <summary>Kanalın forum konuları, sayfa sayfa (yeniden eskiye).</summary>
    public async Task<Result<List<ChatForumTopicDto>>> GetForumTopicsAsync(int channelId, int page, int pageSize)
    {
        if (!await _chat.HasChannelAccessAsync(channelId, _currentUser.UserId ?? 0))
            return Result<List<ChatForumTopicDto>>.Fail("Bu kanala erişiminiz yok", 403);
        (page, pageSize) = Sayfa(page, pageSize);
        var rows = await _db.ChatForumTopics
            .Where(t => t.ChannelId == channelId)
            .OrderByDescending(t => t.CreatedAt).ThenByDescending(t => t.Id)
            .Skip((page - 1) * pageSize).Take(pageSize)
            .Select(t => new { Topic = t, Replies = _db.ChatForumReplies.Count(r => r.TopicId == t.Id) })
            .ToListAsync();
        return Result<List<ChatForumTopicDto>>.Ok(rows.Select(r => TopicDto(r.Topic, r.Replies)).ToList());
    }

    /// <summary>Konu ve yanıtları, eskiden yeniye.</summary>
    public async Task<Result<ChatForumThreadDto>> GetTopicWithRepliesAsync(int topicId)
    {
        var topic = await _db.ChatForumTopics.AsNoTracking().FirstOrDefaultAsync(t => t.Id == topicId);
        if (topic == null || !await _chat.HasChannelAccessAsync(topic.ChannelId, _currentUser.UserId ?? 0))
            return Result<ChatForumThreadDto>.Fail("Konu bulunamadı", 404);

        var replies = await _db.ChatForumReplies.AsNoTracking()
            .Where(r => r.TopicId == topicId).OrderBy(r => r.CreatedAt).ThenBy(r => r.Id).ToListAsync();
        return Result<ChatForumThreadDto>.Ok(new ChatForumThreadDto(TopicDto(topic, replies.Count),
            replies.Select(r => ReplyDto(r, topic.AcceptedReplyId)).ToList()));
    }

    private static ChatForumTopicDto TopicDto(ChatForumTopic t, int replyCount) =>
        new(t.Id, t.ChannelId, t.AuthorId, t.Title, t.Content, t.Tags, t.AcceptedReplyId, replyCount, t.CreatedAt);

    private static ChatForumReplyDto ReplyDto(ChatForumReply r, int? acceptedReplyId) =>
        new(r.Id, r.TopicId, r.AuthorId, r.Content, r.ParentReplyId, r.Id == acceptedReplyId, r.CreatedAt);

    // ARAMA, İSTATİSTİK, OKUNMAMIŞ

    /// <summary>Kullanıcının kanallarındaki mesajlarda arar (en çok <paramref name="limit"/> sonuç).</summary>
    public async Task<Result<List<ChatSearchResult>>> SearchMessagesAsync(string query, int? channelId, int limit)
    {
        var result = await _chat.SearchMessagesAsync(query, channelId);
        return result.Success
            ? Result<List<ChatSearchResult>>.Ok(result.Data!.Take(Math.Max(limit, 1)).ToList())
            : result;
    }

    /// <summary>Kullanıcının kanallarında (ya da verilen kanalda) son N günün mesaj sayıları.</summary>
    public async Task<Result<ChatStatsDto>> GetStatsAsync(int? channelId, int days)
    {
        days = Math.Clamp(days, 1, 365);
        var userId = _currentUser.UserId ?? 0;
        var since = DateTime.UtcNow.Date.AddDays(1 - days);

        var rows = await _db.ChatMessages
            .Where(m => m.CreatedAt >= since
                && _db.ChatChannelMembers.Any(cm => cm.ChannelId == m.ChannelId && cm.UserId == userId)
                && (channelId == null || m.ChannelId == channelId))
            .Select(m => new { m.SenderId, m.CreatedAt })
            .ToListAsync();

        var byDay = rows.GroupBy(r => r.CreatedAt.Date).OrderBy(g => g.Key)
            .Select(g => new ChatDayCount(g.Key, g.Count())).ToList();
        return Result<ChatStatsDto>.Ok(new ChatStatsDto(days, rows.Count, rows.Select(r => r.SenderId).Distinct().Count(), byDay));
    }

    /// <summary>Kullanıcının kanallarında, son okumasından sonra başkalarının yazdığı mesaj sayısı.</summary>
    public async Task<Result<int>> GetUnreadCountAsync(int userId)
    {
        var count = await _db.ChatChannelMembers
            .Where(cm => cm.UserId == userId)
            .Join(_db.ChatMessages, cm => cm.ChannelId, m => m.ChannelId, (cm, m) => new { cm.LastReadAt, m.SenderId, m.CreatedAt })
            .CountAsync(x => x.SenderId != userId && (x.LastReadAt == null || x.CreatedAt > x.LastReadAt));
        return Result<int>.Ok(count);
    }

    private static (int Page, int PageSize) Sayfa(int page, int pageSize) =>
        (Math.Max(page, 1), Math.Clamp(pageSize, 1, 100));
}
