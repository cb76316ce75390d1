/*
 * Title-cases text with Turkish i rules: the first letter of each run of letters is uppercased and
 * the rest are lowercased.
 */
using System.Text;

namespace HusuVakti.Core.Text;

/// <summary>
/// Türkçe kurallarına göre kelime başlarını büyük, kalan harfleri küçük yazar.
/// </summary>
public static class TurkceBaslik
{
    public static string Uygula(string metin)
    {
        // Null becomes an empty string, and an empty string is returned unchanged.
        if (string.IsNullOrEmpty(metin)) return metin ?? string.Empty;
        var sb = new StringBuilder(metin.Length);
        var kelimeBasi = true;
        foreach (var c in metin)
        {
            if (char.IsLetter(c))
            {
                sb.Append(kelimeBasi ? Buyuk(c) : Kucuk(c));
                kelimeBasi = false;
            }
            else
            {
                sb.Append(c);
                // Any non-letter, including digits and apostrophes, starts a new word, so
                // "ısparta'da" becomes "Isparta'Da".
                kelimeBasi = true;
            }
        }

        return sb.ToString();
    }

    /// <summary>Noktalı ve noktasız i harflerini Türkçe kurala göre küçültür.</summary>
    private static char Kucuk(char c) => c switch
    {
        'I' => 'ı',
        'İ' => 'i',
        _ => char.ToLowerInvariant(c),
    };

    /// <summary>
    /// Maps i to İ and ı to I, the reverse of Kucuk.
    /// </summary>
    private static char Buyuk(char c) => c switch
    {
        'i' => 'İ',
        'ı' => 'I',
        _ => char.ToUpperInvariant(c),
    };
}
