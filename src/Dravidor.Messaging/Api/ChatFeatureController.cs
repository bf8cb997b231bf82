/*
 * Exposes polls, bookmarks, forum topics and replies, search, statistics and unread counts under
 * the same api/chat prefix as ChatController, so its route templates must stay distinct from
 * those. Actions read the caller's id from the NameIdentifier claim, forward request values to
 * ChatFeatureService, and wrap the result in a Success/Data or Success/Error envelope using the
 * result's status code. Unlike ChatController, nothing here is broadcast over SignalR. The request
 * classes at the end are the bodies these actions bind.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Dravidor.Messaging.Services;

namespace Dravidor.Messaging.Api;

[ApiController]
[Authorize]
[Route("api/chat")]
public class ChatFeatureController : ControllerBase
{
    private readonly ChatFeatureService _svc;

    /// <summary>
    /// The service is the only dependency; each action's data work happens there.
    /// </summary>
    public ChatFeatureController(ChatFeatureService svc) => _svc = svc;

    /// <summary>
    /// Evaluated on each access: a missing NameIdentifier claim gives 0, and a claim value that is
    /// not an integer makes int.Parse throw a FormatException before the service is called.
    /// </summary>
    private int UserId => int.Parse(User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "0");

    // POLLS
    [HttpPost("polls")]
    public async Task<IActionResult> CreatePoll([FromBody] CreatePollRequest req)
    {
        // The caller's id is passed alongside the poll settings taken from the body.
        var result = await _svc.CreatePollAsync(req.ChannelId, UserId, req.Question, req.Options, req.PollType, req.IsAnonymous, req.ExpiresAt);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        return Ok(new { Success = true, Data = result.Data });
    }

    [HttpPost("polls/{id}/vote")]
    public async Task<IActionResult> VotePoll(int id, [FromBody] VoteRequest req)
    {
        // The poll id comes from the route and the single option id from the body.
        var result = await _svc.VotePollAsync(id, req.OptionId, UserId);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        return Ok(new { Success = true });
    }

    [HttpPut("polls/{id}/close")]
    public async Task<IActionResult> ClosePoll(int id)
    {
        // The caller's id is sent with the route's poll id.
        var result = await _svc.ClosePollAsync(id, UserId);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        return Ok(new { Success = true });
    }

    [HttpGet("polls/{id}/results")]
    public async Task<IActionResult> GetPollResults(int id)
    {
        // Results are looked up by poll id only; no caller id is passed.
        var result = await _svc.GetPollResultsAsync(id);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        return Ok(new { Success = true, Data = result.Data });
    }

    [HttpGet("polls/channel/{channelId}")]
    public async Task<IActionResult> GetChannelPolls(int channelId)
    {
        var result = await _svc.GetChannelPollsAsync(channelId);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        return Ok(new { Success = true, Data = result.Data });
    }

    // BOOKMARKS
    [HttpPost("bookmarks")]
    public async Task<IActionResult> BookmarkMessage([FromBody] BookmarkRequest req)
    {
        // The note is optional and stays null when omitted; the service's data is returned to the
        // caller.
        var result = await _svc.BookmarkMessageAsync(UserId, req.MessageId, req.Note);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        return Ok(new { Success = true, Data = result.Data });
    }

    [HttpDelete("bookmarks/{messageId}")]
    public async Task<IActionResult> RemoveBookmark(int messageId)
    {
        await _svc.RemoveBookmarkAsync(UserId, messageId);
        return Ok(new { Success = true });
    }

    [HttpGet("bookmarks")]
    public async Task<IActionResult> GetBookmarks([FromQuery] int page = 1, [FromQuery] int pageSize = 50)
    {
        // page defaults to 1 and pageSize to 50, and both are passed on without bounds checks
        // here.
        var result = await _svc.GetBookmarksAsync(UserId, page, pageSize);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        return Ok(new { Success = true, Data = result.Data });
    }

    // FORUM
    [HttpPost("forum/topics")]
    public async Task<IActionResult> CreateForumTopic([FromBody] CreateTopicRequest req)
    {
        // Tags arrive as one optional string from the body and are passed on as is.
        var result = await _svc.CreateForumTopicAsync(req.ChannelId, UserId, req.Title, req.Content, req.Tags);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        return Ok(new { Success = true, Data = result.Data });
    }

    [HttpPost("forum/topics/{id}/reply")]
    public async Task<IActionResult> ReplyToTopic(int id, [FromBody] ReplyRequest req)
    {
        // The topic id comes from the route; ParentReplyId is null when the body omits it.
        var result = await _svc.ReplyToTopicAsync(id, UserId, req.Content, req.ParentReplyId);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        return Ok(new { Success = true, Data = result.Data });
    }

    [HttpPut("forum/replies/{id}/accept")]
    public async Task<IActionResult> MarkAsAnswer(int id)
    {
        // The route id is a reply id, not a topic id.
        var result = await _svc.MarkAsAnswerAsync(id, UserId);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        return Ok(new { Success = true });
    }

    [HttpGet("forum/channel/{channelId}")]
    public async Task<IActionResult> GetForumTopics(int channelId, [FromQuery] int page = 1, [FromQuery] int pageSize = 20)
    {
        // Defaults are page 1 with 20 topics per page.
        var result = await _svc.GetForumTopicsAsync(channelId, page, pageSize);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        return Ok(new { Success = true, Data = result.Data });
    }

    [HttpGet("forum/topics/{id}")]
    public async Task<IActionResult> GetTopicWithReplies(int id)
    {
        var result = await _svc.GetTopicWithRepliesAsync(id);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        return Ok(new { Success = true, Data = result.Data });
    }

    // SEARCH
    [HttpGet("search")]
    public async Task<IActionResult> SearchMessages([FromQuery] string q, [FromQuery] int? channelId = null, [FromQuery] int limit = 20)
    {
        // Blank or whitespace-only text is rejected with 400 before any service call, e.g. q="  "
        // never reaches the search.
        if (string.IsNullOrWhiteSpace(q)) return BadRequest(new { Success = false, Error = "Arama metni boş olamaz" });
        // limit defaults to 20, and a missing channelId reaches the service as null.
        var result = await _svc.SearchMessagesAsync(q, channelId, limit);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        return Ok(new { Success = true, Data = result.Data });
    }

    // STATS
    [HttpGet("stats")]
    public async Task<IActionResult> GetStats([FromQuery] int? channelId = null, [FromQuery] int days = 30)
    {
        // days defaults to 30 and channelId to null; both go to the service unchanged.
        var result = await _svc.GetStatsAsync(channelId, days);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        return Ok(new { Success = true, Data = result.Data });
    }

    [HttpGet("unread-count")]
    public async Task<IActionResult> GetUnreadCount()
    {
        var result = await _svc.GetUnreadCountAsync(UserId);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        // The count is nested as count inside Data.
        return Ok(new { Success = true, Data = new { count = result.Data } });
    }
}

// DTOs
public class CreatePollRequest
{
    /// <summary>
    /// ChannelId binds to 0 when the body omits it.
    /// </summary>
    public int ChannelId { get; set; }
    public string Question { get; set; } = "";
    /// <summary>
    /// Options is an empty list, not null, when the body omits it.
    /// </summary>
    public List<string> Options { get; set; } = new();
    /// <summary>
    /// PollType is "single" when the body omits it.
    /// </summary>
    public string PollType { get; set; } = "single";
    public bool IsAnonymous { get; set; }
    /// <summary>
    /// ExpiresAt stays null when not given.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }
}

public class VoteRequest
{
    public int OptionId { get; set; }
}

public class BookmarkRequest
{
    public int MessageId { get; set; }
    public string? Note { get; set; }
}

public class CreateTopicRequest
{
    public int ChannelId { get; set; }
    public string Title { get; set; } = "";
    public string Content { get; set; } = "";
    public string? Tags { get; set; }
}

public class ReplyRequest
{
    public string Content { get; set; } = "";
    public int? ParentReplyId { get; set; }
}
