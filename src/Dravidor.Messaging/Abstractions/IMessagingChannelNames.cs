namespace Dravidor.Messaging.Abstractions;

/// <summary>
/// Kanal adı → görünen ad.
/// </summary>
public interface IMessagingChannelNames
{
    /// <summary>
    /// Maps a stored channel name to the text shown to users.
    /// </summary>
    string Display(string name);
}
