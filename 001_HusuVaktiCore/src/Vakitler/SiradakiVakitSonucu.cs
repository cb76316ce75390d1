/*
 * Holds data-only result types for the next-prayer display, with times and remaining time kept as
 * ready-made strings. No logic lives here.
 */
namespace HusuVakti.Core.Vakitler;

/// <summary>Vakit listesindeki tek satır.</summary>
public sealed record VakitSatiri(string Ad, string Saat, bool Siradaki);

/// <summary>
/// Sıradaki vakit hesabının çıktısı: vakit adı, saati, kalan süre, konum, geri sayım
/// seviyesi ve vakit satırları.
/// </summary>
public sealed record SiradakiVakitSonucu(
    string Ad,
    string Saat,
    string Kalan,
    string Konum,
    GeriSayimSeviyesi Seviye,
    IReadOnlyList<VakitSatiri> Vakitler);
