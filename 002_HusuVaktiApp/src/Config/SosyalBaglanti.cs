/*
 * Holds the fixed list of social media links and gives the icon bar only those with a non-blank
 * URL, in list order.
 */
namespace HusuVakti.App.Config;

/// <summary>
/// Huşû Vakti'nin sosyal medya hesap bağlantılarının yapılandırma kaydı.
/// </summary>
public sealed record SosyalBaglanti(
    /// <summary>Platformun tanınan adı ("YouTube" | "Instagram" | "Facebook" | "X") — ikon eşlemesi için anahtar.</summary>
    string Platform,
    /// <summary>Profil sayfasının tam URL'si (https:// ile başlayan, HTTPS).</summary>
    string Url,
    /// <summary>Ekran okuyucu etiketi — "{Platform}'da Huşû Vakti'yi izle/takip et" biçiminde.</summary>
    string ErisilebilirlikEtiketi);

/// <summary>
/// Gorunenler filters lazily, so every enumeration checks Tumu again and nothing is cached.
/// </summary>
public static class SosyalBaglantilar
{
    /// <summary>URL'si henüz girilmemiş platformlar atlanır.</summary>
    public static IEnumerable<SosyalBaglanti> Gorunenler
        => Tumu.Where(b => !string.IsNullOrWhiteSpace(b.Url));

    /// <summary>
    /// This order sets the icon order. X has a blank URL, so it stays hidden until one is entered.
    /// </summary>
    public static IReadOnlyList<SosyalBaglanti> Tumu { get; } =
    [
        new("YouTube", "https://www.youtube.com/@husuVakti", "YouTube'da Huşû Vakti'yi izle"),
        new("Instagram", "https://www.instagram.com/husuvaktii/", "Instagram'da Huşû Vakti'yi takip et"),
        new("Facebook", "https://www.facebook.com/husuvaktii", "Facebook'ta Huşû Vakti'yi takip et"),
        new("X", "", "X'te Huşû Vakti'yi takip et"),
    ];
}
