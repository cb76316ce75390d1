/*
 * Resolves the four bar colours from the running app's resources: reader keys chosen by the active
 * day or night theme, or fixed brand keys, each with its own fallback colour.
 */
using HusuVakti.App.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace HusuVakti.App.Controls;

// Oynatıcı çubuklarının (OynaticiCubugu, MiniOynatici) görünüm modu (lacivert / okuyucu) burada seçilir.
internal static class CubukRenkleri
{
    // Temalı çubuk (Kur'an okuyucu): gece→siyah tema, gündüz→beyaz tema.
    internal static Set Okuyucu()
    {
        // The accent is read once and shared by both theme branches.
        var aksan = Renk("BrandGoldLight", Colors.Goldenrod);
        // Any theme other than Gece takes the day branch, where the divider reuses the
        // OkuyucuZemin colour at 16% opacity.
        return TemaYonetici.Aktif == Tema.Gece
            ? new Set(Renk("OkuyucuKart", Colors.Black), Renk("OkuyucuMetin", Colors.White), aksan, Renk("OkuyucuCizgi", Colors.Gray))
            : new Set(Renk("OkuyucuMetin", Colors.Black), Renk("OkuyucuZemin", Colors.White), aksan, Renk("OkuyucuZemin", Colors.White).WithAlpha(0.16f));
    }

    // Lacivert çubuk (temasız OynaticiCubugu, MiniOynatici): görünüm modu temayla değişmez.
    internal static Set Marka()
        => new(Renk("BrandNavyCard", Colors.Black), Renk("BrandCream", Colors.White), Renk("BrandGoldLight", Colors.Goldenrod), Renk("BrandBorder", Colors.Gray));

    // Renk anahtarı her temada tanımlı olduğu için yedek normalde devreye girmez; yine de sağlam kalır.
    private static Color Renk(string anahtar, Color yedek)
        => Application.Current?.Resources.TryGetValue(anahtar, out var deger) == true && deger is Color renk ? renk : yedek;

    /// <summary>
    /// Colours are passed positionally, so argument order in each constructor call decides which
    /// slot each colour fills.
    /// </summary>
    internal readonly record struct Set(Color Zemin, Color Yazi, Color Dolgu, Color Cizgi);
}
