/*
 * Builds the Shell path for a Quran reading target by appending only the fields that are set, as
 * invariant-culture query items after the fixed route.
 */
using System.Collections.Generic;
using System.Globalization;

namespace HusuVakti.Core.Ui;

/// <summary>
/// Günün Kur'an okuma rotasının Kabuk gezinti yoludur. Sûre, âyet ve sayfa
/// durumu her zaman ayrı alanlarda kalır; Mushaf bu sayfanın sorumluluğu değildir.
/// </summary>
public sealed record KuranBaglantiHedefi(int? Sure, int? Ayet, int? Sayfa)
{
    /// <summary>Rota anahtarı; query'de gelen sûre/âyet/sayfa ana göreve dönüştürülmeden taşınır.</summary>
    public string ShellYolu
    {
        get
        {
            var sorgu = new List<string>();
            if (Sure is { } sure)
            {
                sorgu.Add($"sure={sure.ToString(CultureInfo.InvariantCulture)}");
                // A surah with no verse gets verse 1, and a verse without a surah is never
                // written, so Sure=2, Ayet=null gives kuran?sure=2&ayet=1.
                sorgu.Add($"ayet={(Ayet ?? 1).ToString(CultureInfo.InvariantCulture)}");
            }
            if (Sayfa is { } sayfa)
            {
                sorgu.Add($"sayfa={sayfa.ToString(CultureInfo.InvariantCulture)}");
            }
            // With nothing set the bare route is returned; Sure=2, Ayet=5, Sayfa=40 gives
            // kuran?sure=2&ayet=5&sayfa=40.
            return sorgu.Count == 0 ? Rota : $"{Rota}?{string.Join("&", sorgu)}";
        }
    }

    public const string Rota = "kuran";
}
