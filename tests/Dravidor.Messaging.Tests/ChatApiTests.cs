namespace Dravidor.Messaging.Tests;

public class ChatApiTests : IDisposable
{
    private readonly MessagingHost _host = new();
    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task Member_reads_back_a_message_with_the_senders_name()
    {
        var ayse = _host.As(1);
        var channel = await ayse.CreateChannel("Proje", 2, 3);
        await ayse.Send(channel, "Merhaba ekip");

        var messages = await _host.As(2).Messages(channel);

        var msg = Assert.Single(messages.EnumerateArray());
        Assert.Equal("Merhaba ekip", msg.GetProperty("content").GetString());
        Assert.Equal("Ayşe Yılmaz", msg.GetProperty("senderName").GetString());
    }
}
