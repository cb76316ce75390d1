/*
 * Turns player state into what the player bar shows and what a screen reader announces. It handles
 * chapter stepping, a bar fraction clamped to 0–1, culture-invariant elapsed time and speed texts,
 * and the sleep-timer label in both short and spoken forms. All members are pure functions of
 * their arguments.
 */
using System;
using System.Globalization;

namespace HusuVakti.Core.Kuran;

/// <summary>
/// Oynatıcı çubuğunun salt mantığı: sûre gezinmesi, ilerleme oranı ve zaman, hız,
/// uyku zamanlayıcısı metinleri. Her iki ekran için tek mantık; ekran başına kopyalanmaz.
/// </summary>
public static class OynaticiCubukMantigi
{
    /// <summary>Sarma adımı (saniye).</summary>
    public const double SarmaSaniye = 10.0;

    /// <summary>
    /// Yön negatifse önceki, pozitifse sonraki sûre; 0 ise null.
    /// </summary>
    public static int? SureHedefi(int mevcutSure, int yon)
        => yon < 0 ? SureGezinme.Onceki(mevcutSure)
         : yon > 0 ? SureGezinme.Sonraki(mevcutSure)
         :           null;

    /// <summary>Çubuk ilerleme oranı, aralık dışı değerler kenara çekilerek; geçersiz → 0.</summary>
    public static double IlerlemeOrani(double konumSn, double altSn, double ustSn)
        => double.IsNaN(konumSn) || double.IsNaN(altSn) || double.IsNaN(ustSn) || ustSn <= altSn
            ? 0.0 : Math.Clamp((konumSn - altSn) / (ustSn - altSn), 0.0, 1.0);

    /// <summary>1:05 / 1:05:07 biçimi; negatif süre 0 sayılır.</summary>
    public static string ZamanMetni(TimeSpan sure)
    {
        // Clamping here keeps the modulo arithmetic below from producing negative fields.
        if (sure < TimeSpan.Zero) sure = TimeSpan.Zero;
        // Fractional seconds are dropped, so 65.9 s shows as 1:05.
        long sn = (long)sure.TotalSeconds;
        // Example: 3907 s gives sa = 1, d = 5, s = 7, shown as "1:05:07".
        long s = sn % 60, d = (sn / 60) % 60, sa = sn / 3600;
        return sa > 0
            ? FormattableString.Invariant($"{sa}:{d:00}:{s:00}")
            : FormattableString.Invariant($"{d}:{s:00}");
    }

    /// <summary>Hız metni, ör. 1.25×; en çok iki ondalık görünür.</summary>
    public static string HizMetni(double hiz)
        => hiz.ToString("0.##", CultureInfo.InvariantCulture) + "×";

    /// <summary>Kalan 119,5 saniye → “2 dk”; bir saat ve üzeri “1 sa 05 dk” biçiminde.</summary>
    public static string UykuMetni(UykuKipi kip, TimeSpan? kalan)
    {
        // The short label is "dk"/"sa" for a timed stop and a fixed text for chapter end. Any
        // other mode gives an empty string.
        switch (kip)
        {
            case UykuKipi.Sure:
                // A missing or negative remaining time is treated as zero.
                var k = kalan ?? TimeSpan.Zero;
                if (k < TimeSpan.Zero) k = TimeSpan.Zero;
                // Rounds up and never goes below 1, so 119.5 s shows as 2 dk, and a zero or
                // expiring timer shows as 1 dk.
                int dk = Math.Max(1, (int)Math.Ceiling(k.TotalMinutes));
                // Example: 65 minutes is 60 or more, so it becomes "1 sa 05 dk".
                return dk < 60
                    ? FormattableString.Invariant($"{dk} dk")
                    : FormattableString.Invariant($"{dk / 60} sa {dk % 60:00} dk");
            case UykuKipi.SureSonu:
                return "Sûre sonu";
            default:
                return "";
        }
    }

    /// <summary>Okuyucu duyurusu: kalan süreyi tam dakikaya yuvarlar ve kısaltma yerine “dakika” yazar.</summary>
    public static string UykuAciklamasi(UykuKipi kip, TimeSpan? kalan) => kip switch
    {
        UykuKipi.Sure =>
            $"Uyku zamanlayıcısı, {Math.Max(1, (int)Math.Ceiling((kalan is { } k ? k : TimeSpan.Zero).TotalMinutes))} dakika kaldı",
        UykuKipi.SureSonu => "Uyku zamanlayıcısı: sûre bitince durur",
        _ => "Uyku zamanlayıcısı kapalı",
    };

    /// <summary>Çalan etiketi: “el-Bekara · 255. âyet”; âyet numarası 0/negatif ise yalnız sûre adı.</summary>
    public static string CalanEtiketi(string sureAdi, int ayetNo)
        => ayetNo <= 0 ? sureAdi : $"{sureAdi} · {ayetNo}. âyet";
}
