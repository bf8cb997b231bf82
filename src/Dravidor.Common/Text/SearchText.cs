namespace Dravidor.Text;

/// <summary>
/// Arama metni katlama: aranan metni, içeriğin SQL'de katlandığı gibi küçük harfe çevirir ve "ı"yı "i" yapar.
/// </summary>
public static class SearchText
{
    public static string Fold(string? text) => (text ?? string.Empty).ToLowerInvariant().Replace("ı", "i");
}
