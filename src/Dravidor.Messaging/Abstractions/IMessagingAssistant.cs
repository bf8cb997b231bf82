using Dravidor.Messaging.Contracts;
using Dravidor.Messaging.Domain;
using Dravidor.Results;

namespace Dravidor.Messaging.Abstractions;

/// <summary>
/// Asistan için tek dikiş.
/// </summary>
public interface IMessagingAssistant
{
    /// <summary>
    /// Bu kanala bu mesaj gelince asistanın cevap verip vermeyeceğine karar verir.
    /// </summary>
    Task<bool> ShouldReplyAsync(int channelId, ChatMessage message, List<int> mentionedUserIds);

    /// <summary>
    /// Asistanın kanala cevap vermesini sağlar.
    /// </summary>
    Task ReplyAsync(int channelId, string text, int userId);

    /// <summary>
    /// Metni (ör. bir sistem mesajını) kısa bir özete çevirir. Varsayılan uygulama özetlemez;
    /// çağıran o zaman kendi metnini kullanır.
    /// </summary>
    public Task<Result<string>> SummarizeChatAsync(string? text, IReadOnlyList<ChatPreviewLine> lines)
        => Task.FromResult(Result<string>.Fail("Asistan özetlemiyor", 501));
}
