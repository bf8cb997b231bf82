using Dravidor.Messaging.Abstractions;
using Dravidor.Messaging.Domain;
using Microsoft.EntityFrameworkCore;

namespace Dravidor.Messaging.Services;

/// <summary>
/// Kanal/oda ADI için benzersizlik denetimi. DM kanalları kapsam dışı
/// (`type != "dm"`); silinmiş ve arşivli kanallar sayılmaz.
/// </summary>
public static class ChannelNames
{
    /// <summary>İsim (baştaki/sondaki boşluklar temizlenmiş, büyük/küçük harf
    /// duyarsız) silinmemiş, arşivli olmayan, DM olmayan başka bir kanal
    /// tarafından kullanılıyorsa true.</summary>
    public static async Task<bool> IsTakenAsync(
        IMessagingDbContext db, string ad, int? haricKanalId = null, CancellationToken ct = default)
    {
        var anahtar = (ad ?? string.Empty).Trim().ToLowerInvariant();
        // A blank or null name is never taken, so AvailableNameAsync returns it as an empty
        // string.
        if (anahtar.Length == 0) return false;
        // Query filters are bypassed so channels of every company count, which makes names unique
        // across companies; deletion and archive are checked again here.
        return await db.ChatChannels.AsNoTracking().IgnoreQueryFilters()
            .AnyAsync(c => c.DeletedAt == null && !c.IsArchived && c.Type != "dm"
                && c.Name.Trim().ToLower() == anahtar
                && (haricKanalId == null || c.Id != haricKanalId), ct);
    }

    /// <summary>Verilen ad boştaysa onu (boşlukları temizlenmiş) döndürür;
    /// doluysa boş bir tane bulunana kadar " (2)", " (3)" ... soneklerini dener.
    /// Hiçbiri boş değilse rastgele kısa bir sonek eklenir.
    /// </summary>
    public static async Task<string> AvailableNameAsync(
        IMessagingDbContext db, string istenen, int? haricKanalId = null, CancellationToken ct = default)
    {
        var ad = (istenen ?? string.Empty).Trim();
        if (!await IsTakenAsync(db, ad, haricKanalId, ct)) return ad;
        // This tries n = 2 through 99, which is 98 candidates with one query each; if "Sales" is
        // taken, the first candidate is "Sales (2)".
        for (var n = 2; n < 100; n++)
        {
            var aday = $"{ad} ({n})";
            if (!await IsTakenAsync(db, aday, haricKanalId, ct)) return aday;
        }
        // 98 aday da doluysa guid-tabanlı sonek
        return ad + " (" + Guid.NewGuid().ToString("N")[..6] + ")";
    }
}
