using System.Security.Claims;

namespace Dravidor.Messaging.Abstractions;

/// <summary>
/// Gerçek zamanlı mesajlarda SignalR grup adını kuran ince sınır.
/// </summary>
public interface IMessagingRealtimeScope
{
    /// <summary>
    /// Kullanıcı ve kanal kimliği için SignalR grup adını döner.
    /// </summary>
    string ChannelGroup(ClaimsPrincipal user, string channelId);
}
