using Dravidor.Messaging.Domain;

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
}
