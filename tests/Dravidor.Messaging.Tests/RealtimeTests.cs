/*
 * Checks the SignalR chat hub against the in-memory test server: a member who joins a channel gets
 * NewMessage when another member posts over HTTP, and a non-member's JoinChannel call fails.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;

namespace Dravidor.Messaging.Tests;

public class RealtimeTests : IDisposable
{
    private readonly MessagingHost _host = new();
    public void Dispose() => _host.Dispose();

    private async Task<HubConnection> Connect(int userId)
    {
        var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(_host.Server.BaseAddress, "hubs/chat"), o =>
            {
                // Long polling runs over plain HTTP requests, which the test server's handler can
                // carry.
                o.Transports = HttpTransportType.LongPolling;
                o.HttpMessageHandlerFactory = _ => _host.Server.CreateHandler();
                // The same sign-in header as the HTTP clients gives the connection its user.
                o.Headers["X-User-Id"] = userId.ToString();
            })
            .Build();
        await connection.StartAsync();
        return connection;
    }

    [Fact]
    public async Task Member_who_joins_a_channel_receives_its_new_messages()
    {
        var ayse = _host.As(1);
        var channel = await ayse.CreateChannel("Canlı", 2);
        await using var mehmet = await Connect(2);
        var received = new TaskCompletionSource<JsonElement>();
        // TrySetResult makes any later message a no-op instead of an exception.
        mehmet.On<JsonElement>("NewMessage", m => received.TrySetResult(m));

        // The join is awaited before the send; otherwise the message could go out before this
        // connection is in the channel's group.
        await mehmet.InvokeAsync("JoinChannel", channel);
        await ayse.Send(channel, "canlı mesaj");

        // The wait is capped, so a missing event fails the test instead of hanging it.
        var message = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("canlı mesaj", message.GetProperty("content").GetString());
    }

    [Fact]
    public async Task Non_member_cannot_join_a_channel()
    {
        var channel = await _host.As(1).CreateChannel("Kapalı", 2);
        await using var zeynep = await Connect(3);

        // The hub's HubException arrives at the client as a HubException from InvokeAsync.
        await Assert.ThrowsAsync<HubException>(() => zeynep.InvokeAsync("JoinChannel", channel));
    }
}
