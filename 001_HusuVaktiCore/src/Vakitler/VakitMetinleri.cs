/*
 * Turns prayer types and remaining time into Turkish display text; TrayTooltip joins TurkceAd with
 * KalanSureMetni, and enum values not listed fall back to their enum name.
 */
using HusuVakti.Core.Models;

namespace HusuVakti.Core.Vakitler;

/// <summary>Vakit adları ve kalan süre metinleri.</summary>
public static class VakitMetinleri
{
    public static string TurkceAd(VakitTuru tur) => tur switch
    {
        VakitTuru.Imsak => "İmsak",
        VakitTuru.Gunes => "Güneş",
        VakitTuru.Ogle => "Öğle",
        VakitTuru.Ikindi => "İkindi",
        VakitTuru.Aksam => "Akşam",
        VakitTuru.Yatsi => "Yatsı",
        _ => tur.ToString(),
    };

    /// <summary>Tray tooltip: "Sıradaki: {ad} — {kalan süre}" (ErtesiGununImsagi'nda "(yarın)" eki).</summary>
    public static string TrayTooltip(VakitDurumSonucu sonuc)
    {
        var ad = sonuc.SiradakiErtesiGununImsagi ? TurkceAd(sonuc.SiradakiTur) + " (yarın)" : TurkceAd(sonuc.SiradakiTur);
        return "Sıradaki: " + ad + " — " + KalanSureMetni(sonuc.KalanSure);
    }

    public static string KalanSureMetni(TimeSpan kalan)
    {
        // Negative remaining time is clamped to zero, so it reads as under a minute.
        if (kalan < TimeSpan.Zero) kalan = TimeSpan.Zero;
        // TotalHours includes whole days, so 26 hours gives "26 sa"; seconds are truncated, so 4
        // min 59 s gives "4 dk".
        var toplamSa = (int)kalan.TotalHours;
        int dk = kalan.Minutes;

        if (toplamSa > 0)
        {
            // Saat başlarında (0 dk) yalın "5 sa"; normalde "5 sa 30 dk".
            return dk == 0 ? $"{toplamSa} sa" : $"{toplamSa} sa {dk} dk";
        }
        return dk == 0 ? "1 dk'dan az" : $"{dk} dk";
    }
}
