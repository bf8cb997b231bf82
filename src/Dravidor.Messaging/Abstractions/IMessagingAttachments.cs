namespace Dravidor.Messaging.Abstractions;

/// <summary>
/// Dosya ekleri için ince bağlayıcı.
/// </summary>
public interface IMessagingAttachments
{
    /// <summary>
    /// Stoktaki bir dosyanın boyutu (byte). Varsayılan uygulama null döner.
    /// </summary>
    public Task<long?> StoredSizeAsync(string fileUrl)
        => Task.FromResult<long?>(null);

    /// <summary>
    /// Dosyayı kanala bağlar. Dönüş: dosyanın kimliği ve adı; yoksa null.
    /// </summary>
    Task<(string FileId, string FileName)?> AttachToChannelAsync(string fileUrl, int channelId, int userId);
}
