/*
 * Host-side implementations of the messaging abstractions. HttpCurrentUser reads the claims of the
 * current request, LoggingNotifier writes each notification to the log, and ChannelGroupScope
 * turns a channel id into a SignalR group name.
 */
using System.Security.Claims;
using Dravidor.Messaging.Abstractions;

namespace Dravidor.Messaging.Example;

/// <summary>Giriş yapmış kullanıcı: NameIdentifier talebi; "admin" rolü yönetici yapar.</summary>
public class HttpCurrentUser : IMessagingCurrentUser
{
    private readonly IHttpContextAccessor _http;

    public HttpCurrentUser(IHttpContextAccessor http) => _http = http;

    /// <summary>
    /// Null outside a request, and also when the NameIdentifier claim is missing or not a number.
    /// </summary>
    public int? UserId => int.TryParse(_http.HttpContext?.User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : null;
    /// <summary>
    /// False when there is no current HttpContext.
    /// </summary>
    public bool IsAdmin => _http.HttpContext?.User.IsInRole("admin") ?? false;
}

/// <summary>Bildirimleri günlüğe yazar.</summary>
public class LoggingNotifier : IMessagingNotifier
{
    private readonly ILogger<LoggingNotifier> _log;

    public LoggingNotifier(ILogger<LoggingNotifier> log) => _log = log;

    public Task NotifyAsync(int userId, string type, string title, string body, string? entityType, int entityId, int actorUserId)
    {
        // Only the recipient, type, title and body are logged; the task is already complete when
        // returned.
        _log.LogInformation("Bildirim → {UserId} [{Type}] {Title}: {Body}", userId, type, title, body);
        return Task.CompletedTask;
    }
}

/// <summary>Her kanalın tek bir SignalR grubu vardır.</summary>
public class ChannelGroupScope : IMessagingRealtimeScope
{
    /// <summary>
    /// The user is not used, so every member of channel 12 gets the group "chat:12". Join and leave
    /// therefore compute the same name.
    /// </summary>
    public string ChannelGroup(ClaimsPrincipal user, string channelId) => "chat:" + channelId;
}
