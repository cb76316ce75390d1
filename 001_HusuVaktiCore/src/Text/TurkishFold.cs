/*
 * Folds text for search matching in two passes. First the Turkish letters are mapped to ASCII and
 * everything is lowercased. Then the text is decomposed, combining marks are dropped and the
 * result is recomposed.
 */
using System;
using System.Globalization;
using System.Text;

namespace HusuVakti.Core.Text;

/// <summary>
/// Arama eşleştirmesi için metni sadeleştirir: Türkçe harfler ASCII
/// karşılıklarına indirgenir, metin küçültülür ve aksan işaretleri atılır.
/// </summary>
public static class TurkishFold
{
    public static string Fold(string text)
    {
        // Null input throws instead of folding to an empty string.
        ArgumentNullException.ThrowIfNull(text);
        var kucuk = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            // Both cases of each Turkish letter and the dotless ı are mapped by hand, so "Işık"
            // folds to "isik" whatever the culture.
            var sade = c switch
            {
                'I' or 'İ' or 'ı' => 'i',
                'Ö' or 'ö' => 'o',
                'Ü' or 'ü' => 'u',
                'Ş' or 'ş' => 's',
                'Ğ' or 'ğ' => 'g',
                'Ç' or 'ç' => 'c',
                _ => c,
            };
            kucuk.Append(char.ToLowerInvariant(sade));
        }

        var ayrismis = kucuk.ToString().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(ayrismis.Length);
        foreach (var c in ayrismis)
        {
            // Dropping NonSpacingMark characters after decomposition strips accents from other
            // letters, so é becomes e.
            if (CharUnicodeInfo.GetUnicodeCategory(c) is not UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        }

        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
