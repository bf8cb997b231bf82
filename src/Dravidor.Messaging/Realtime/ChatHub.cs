using Dravidor.Messaging.Abstractions;
using Dravidor.Messaging.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace Dravidor.Messaging.Realtime;

/// <summary>
/// Canlı sohbet olayları (NewMessage, MessageEdited, MessageDeleted, MessageRead) için hub.
/// İstemci üyesi olduğu kanala katılır; olaylar <see cref="IMessagingRealtimeScope.ChannelGroup"/> grubuna gider.
/// </summary>
[Authorize]
public class ChatHub : Hub
{
    private readonly ChatService _service;
    private readonly IMessagingRealtimeScope _scope;

    public ChatHub(ChatService service, IMessagingRealtimeScope scope)
    {
        _service = service;
        _scope = scope;
    }

    /// <summary>Bağlantıyı kanalın grubuna ekler; kanala üye olmayan katılamaz.</summary>
    public async Task JoinChannel(int channelId)
    {
        var userId = int.TryParse(Context.UserIdentifier, out var id) ? id : 0;
        if (!await _service.HasChannelAccessAsync(channelId, userId))
            throw new HubException("Bu kanala erişiminiz yok");
        await Groups.AddToGroupAsync(Context.ConnectionId, _scope.ChannelGroup(Context.User!, channelId.ToString()));
    }

    /// <summary>Bağlantıyı kanalın grubundan çıkarır.</summary>
    public Task LeaveChannel(int channelId) =>
        Groups.RemoveFromGroupAsync(Context.ConnectionId, _scope.ChannelGroup(Context.User!, channelId.ToString()));
}
