/*
 * Exposes the core chat HTTP endpoints under api/chat: channels, messages, pins, reactions, read
 * receipts, readers, search, threads, files, members and archiving. Each action hands its
 * arguments to ChatService and turns the returned result into a Success/Data envelope, answering
 * failures with the result's own status code and error. Sends, edits, deletes and read marks are
 * then pushed through the SignalR hub to the group that IMessagingRealtimeScope names for the
 * caller and channel, and only after the service reports success.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Dravidor.Messaging.Abstractions;
using Dravidor.Messaging.Contracts;
using Dravidor.Messaging.Realtime;
using Dravidor.Messaging.Services;

namespace Dravidor.Messaging.Api;

[ApiController]
[Authorize]
[Route("api/chat")]
public class ChatController : ControllerBase
{
    /// <summary>
    /// Carries the data work; the controller adds only response shaping and realtime broadcasts.
    /// </summary>
    private readonly ChatService _service;
    private readonly IMessagingCurrentUser _currentUser;
    /// <summary>
    /// The hub context lets the controller push to ChatHub clients from an ordinary HTTP request.
    /// </summary>
    private readonly IHubContext<ChatHub> _chatHub;
    /// <summary>
    /// Builds the group name from the request's principal and the channel id; a broadcast reaches
    /// only connections that joined that exact name.
    /// </summary>
    private readonly IMessagingRealtimeScope _scope;

    public ChatController(ChatService service, IMessagingCurrentUser currentUser, IHubContext<ChatHub> chatHub, IMessagingRealtimeScope scope)
    {
        _service = service;
        _currentUser = currentUser;
        _chatHub = chatHub;
        _scope = scope;
    }

    /// <summary>
    /// The archived flag is passed to the service unchanged and is false when the query omits it.
    /// </summary>
    [HttpGet("channels")]
    public async Task<IActionResult> GetChannels([FromQuery] bool archived = false)
    {
        // A request without a resolvable user id falls back to 0 instead of failing here, and the
        // service receives that 0.
        var userId = _currentUser.UserId ?? 0;
        var result = await _service.GetChannelsAsync(userId, archived);
        // Failures keep the service's status code, e.g. a result carrying StatusCode 404 becomes
        // an HTTP 404 with Success false and the service's error text.
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        return Ok(new { Success = true, Data = result.Data });
    }

    [HttpPost("channels")]
    public async Task<IActionResult> CreateChannel([FromBody] CreateChatChannelRequest request)
    {
        // Only the request body is passed on; no caller id is added at this layer.
        var result = await _service.CreateChannelAsync(request);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        return Ok(new { Success = true, Data = result.Data });
    }

    [HttpGet("channels/{id}/messages")]
    public async Task<IActionResult> GetMessages(int id, [FromQuery] DateTime? before, [FromQuery] int limit = 50)
    {
        // before and limit reach the service unchanged; limit is 50 when the query omits it.
        var result = await _service.GetMessagesAsync(id, before, limit);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        return Ok(new { Success = true, Data = result.Data });
    }

    [HttpPost("channels/{id}/messages")]
    public async Task<IActionResult> SendMessage(int id, [FromBody] SendMessageRequest request)
    {
        var result = await _service.SendMessageAsync(id, request);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });

        // Runs only after a successful send and pushes the same data that is returned to the
        // sender.
        await _chatHub.Clients.Group(_scope.ChannelGroup(User, id.ToString())).SendAsync("NewMessage", result.Data);

        return Ok(new { Success = true, Data = result.Data });
    }

    [HttpPut("messages/{id}")]
    public async Task<IActionResult> EditMessage(int id, [FromBody] EditMessageRequest request)
    {
        var result = await _service.EditMessageAsync(id, request.Content);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });

        // The group name needs the edited message's channel id, so the broadcast is skipped when
        // the service returns no data, while the caller still gets success.
        if (result.Data != null)
            await _chatHub.Clients.Group(_scope.ChannelGroup(User, result.Data.ChannelId.ToString())).SendAsync("MessageEdited", result.Data);

        return Ok(new { Success = true, Data = result.Data });
    }

    [HttpDelete("messages/{id}")]
    public async Task<IActionResult> DeleteMessage(int id)
    {
        var result = await _service.DeleteMessageAsync(id);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        // The service's data here is the deleted message's channel id, used both to pick the group
        // and inside the payload.
        await _chatHub.Clients.Group(_scope.ChannelGroup(User, result.Data.ToString())).SendAsync("MessageDeleted", new { messageId = id, channelId = result.Data });
        return Ok(new { Success = true });
    }

    [HttpPost("messages/{id}/pin")]
    public async Task<IActionResult> PinMessage(int id)
    {
        var result = await _service.PinMessageAsync(id);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        // The service's boolean is returned as isPinned; no realtime event is sent for pins.
        return Ok(new { Success = true, Data = new { isPinned = result.Data } });
    }

    [HttpPost("messages/{id}/react")]
    public async Task<IActionResult> ReactToMessage(int id, [FromBody] ReactRequest request)
    {
        var userId = _currentUser.UserId ?? 0;
        // The reaction is recorded for the current user, or 0 when unknown, and is not broadcast.
        var result = await _service.ReactToMessageAsync(id, request.Emoji, userId);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        return Ok(new { Success = true });
    }

    [HttpPost("channels/{id}/read")]
    public async Task<IActionResult> MarkAsRead(int id)
    {
        var userId = _currentUser.UserId ?? 0;
        var result = await _service.MarkAsReadAsync(id, userId);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        // readAt is the controller's UTC clock at broadcast time, not a value read back from the
        // service.
        await _chatHub.Clients.Group(_scope.ChannelGroup(User, id.ToString())).SendAsync("MessageRead", new { channelId = id, userId, readAt = DateTime.UtcNow });
        return Ok(new { Success = true });
    }

    [HttpGet("messages/{id}/readers")]
    public async Task<IActionResult> GetReaders(int id)
    {
        var result = await _service.GetReadersAsync(id);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        return Ok(new { Success = true, Data = result.Data });
    }

    [HttpGet("messages/search")]
    public async Task<IActionResult> SearchMessages([FromQuery] string query, [FromQuery] int? channelId)
    {
        var result = await _service.SearchMessagesAsync(query, channelId);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        return Ok(new { Success = true, Data = result.Data });
    }

    [HttpGet("messages/{id}/thread")]
    public async Task<IActionResult> GetThread(int id)
    {
        var result = await _service.GetThreadAsync(id);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        return Ok(new { Success = true, Data = result.Data });
    }

    [HttpGet("channels/{id}/pinned")]
    public async Task<IActionResult> GetPinnedMessages(int id)
    {
        var result = await _service.GetPinnedMessagesAsync(id);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        return Ok(new { Success = true, Data = result.Data });
    }

    [HttpGet("channels/{id}/files")]
    public async Task<IActionResult> GetFiles(int id)
    {
        var result = await _service.GetChannelFilesAsync(id);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        return Ok(new { Success = true, Data = result.Data });
    }

    [HttpGet("channels/{id}/members")]
    public async Task<IActionResult> GetMembers(int id)
    {
        var result = await _service.GetMembersAsync(id);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        return Ok(new { Success = true, Data = result.Data });
    }

    [HttpPost("channels/{id}/members")]
    public async Task<IActionResult> AddMember(int id, [FromBody] AddChannelMemberRequest request)
    {
        // The role is taken from the body and passed to the service as given.
        var result = await _service.AddChannelMemberAsync(id, request.UserId, request.Role);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        return Ok(new { Success = true });
    }

    [HttpDelete("channels/{id}/members/{userId}")]
    public async Task<IActionResult> RemoveMember(int id, int userId)
    {
        // userId here is the route's member id, not the caller's.
        var result = await _service.RemoveMemberAsync(id, userId);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        return Ok(new { Success = true });
    }

    [HttpPost("channels/{id}/archive")]
    public async Task<IActionResult> ArchiveChannel(int id)
    {
        var result = await _service.ArchiveChannelAsync(id);
        if (!result.Success) return StatusCode(result.StatusCode, new { Success = false, Error = result.Error });
        // The service's boolean is reported as isArchived.
        return Ok(new { Success = true, Data = new { isArchived = result.Data } });
    }
}
