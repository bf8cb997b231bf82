/*
 * Tests sending chat messages through a host whose attachment and assistant services are replaced
 * in its service collection. Each test gets a fresh host from the constructor, disposed
 * afterwards, and the shared MentionAssistant is registered as a singleton so tests can read the
 * replies it records.
 */
using Dravidor.Messaging.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Dravidor.Messaging.Tests;

/// <summary>Gönderim, hostun verdiği ek ve asistan bağlayıcılarıyla.</summary>
public class SendWithHostSeamsTests : IDisposable
{
    /// <summary>
    /// Kept as a field so tests inspect the same instance the host resolves; user 3 is the id they
    /// mention.
    /// </summary>
    private readonly MentionAssistant _assistant = new(assistantUserId: 3);
    private readonly MessagingHost _host;

    public SendWithHostSeamsTests()
    {
        _host = new MessagingHost(s =>
        {
            // Every attachment reports 11 × 1024 × 1024 = 11,534,336 bytes, just above 10 MB.
            s.AddSingleton<IMessagingAttachments>(new SizedAttachments(11 * 1024 * 1024));
            s.AddSingleton<IMessagingAssistant>(_assistant);
        });
    }

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task Voice_over_10_MB_is_refused_and_an_attached_file_is_named()
    {
        var ayse = _host.As(1);
        var channel = await ayse.CreateChannel("Ses", 2);

        // Data(413) expects this voice post to be rejected with status 413 because of that
        // reported size.
        await ayse.Post($"/api/chat/channels/{channel}/messages", new { messageType = "voice", fileUrl = "/f/ses.m4a" }).Data(413);
        var file = await ayse.Post($"/api/chat/channels/{channel}/messages", new { messageType = "file", fileUrl = "/f/plan.pdf" }).Data();

        // Expects the name to be the last path segment of fileUrl.
        Assert.Equal("plan.pdf", file.GetProperty("fileName").GetString());
        Assert.Equal("/f/plan.pdf", file.GetProperty("fileUrl").GetString());
    }

    [Fact]
    public async Task Assistant_replies_when_it_decides_to()
    {
        var ayse = _host.As(1);
        var channel = await ayse.CreateChannel("Asistan", 2, 3);

        // This unmentioned message must not produce a reply, so Replies should hold only the
        // mention below.
        await ayse.Send(channel, "selam");
        await ayse.Post($"/api/chat/channels/{channel}/messages", new { content = "@asistan özetle", mentionedUserIds = new[] { 3 } }).Data();

        Assert.Equal([(channel, "@asistan özetle")], _assistant.Replies);
    }

    [Fact]
    public async Task System_message_reads_as_text_when_the_assistant_does_not_summarise()
    {
        var ayse = _host.As(1);
        var channel = await ayse.CreateChannel("Özet", 2);

        // Adding user 3 is expected to leave exactly one message, a plain-text system notice.
        await ayse.Post($"/api/chat/channels/{channel}/members", new { userId = 3 }).Data();

        var notice = Assert.Single((await ayse.Messages(channel)).EnumerateArray());
        Assert.Equal("Zeynep Kaya eklendi", notice.GetProperty("content").GetString());
    }
}
