using Dravidor.Common.Data;

namespace Dravidor.Messaging.Abstractions;

/// <summary>
/// İnce sınır: bildirim yetkinliği hostun implementasyonundan geçer.
/// </summary>
public interface IMessagingNotifier
{
    /// <summary>
    /// entityId is required even when entityType is null.
    /// </summary>
    Task NotifyAsync(int userId, string type, string title, string body, string? entityType, int entityId, int actorUserId);
}
