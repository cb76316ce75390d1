/*
 * Turns a shortcut target into an in-app Shell route. Prayer times and the dhikr counter get fixed
 * routes, and continue-reading and verse-of-the-day get a positioned Quran route from the caller's
 * (surah, verse) pair. Any other kind uses the target's own Quran path.
 */
namespace HusuVakti.Core.Ui;

/// <summary>
/// Windows'taki ikon niyeti ile macOS/Linux tarafındaki derin bağlantı
/// aynı hedef modeline indirgenir. Platform paketleri yalnız işleri taşır.
/// </summary>
public sealed record KisayolHedefi(KisayolTuru Tur, KuranBaglantiHedefi? Kuran);

/// <summary>
/// Kısayol hedefinin uygulama-içi Kabuk rotasını üretir.
/// </summary>
public static class KisayolYolu
{
    public const string AnaSayfa = "//MainPage";

    public static string Yol(KisayolHedefi hedef, (int, int)? sonOkunan, (int, int)? gununAyeti) => hedef.Tur switch
    {
        KisayolTuru.Vakitler => AnaSayfa,
        KisayolTuru.Zikirmatik => "zikirler",
        KisayolTuru.KuranaDevam => Konumlu(sonOkunan),
        KisayolTuru.GununAyeti => Konumlu(gununAyeti),
        _ => hedef.Kuran?.ShellYolu ?? KuranBaglantiHedefi.Rota,
    };

    /// <summary>
    /// Only a surah from 1 to EnCokSure with a verse of at least 1 makes a positioned route, so
    /// (115, 3) or null falls back to the bare kuran route.
    /// </summary>
    private static string Konumlu((int, int)? konum) =>
        konum is { Item1: >= 1 and <= UygulamaBaglantisi.EnCokSure, Item2: >= 1 } k
            ? new KuranBaglantiHedefi(k.Item1, k.Item2, null).ShellYolu
            : KuranBaglantiHedefi.Rota;
}
