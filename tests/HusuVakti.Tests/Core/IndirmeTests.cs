/*
 * Checks download planning for per-verse recitation audio. A file key is the sura and verse as two
 * three-digit numbers plus ".mp3". A scope of suras and juz expands into a sorted key list without
 * repeats. The plan drops cached keys and totals the sizes it knows. Separate helpers decide cache
 * hits, whether there is enough disk space, and whether the connection type allows downloading.
 */
using HusuVakti.Core.Kuran;

namespace HusuVakti.Tests;

public class IndirmeTests
{
    /// <summary>
    /// Uses KuranTakipTests' verse-count table, so both test classes share the same counts.
    /// </summary>
    private static int AyetSayisi(int sure) => KuranTakipTests.AyetSayisi(sure);

    [Fact]
    public void Scope_WholeQuranAndLastJuz()
    {
        var tumu = IndirmePlani.KapsamAnahtarlari(IndirmeKapsami.TumKuran(), AyetSayisi);
        // The whole text gives 6236 keys, and juz 30 runs from 78:1 to 114:6, which is 564 verses.
        Assert.Equal((6236, "001001.mp3", "114006.mp3"), (tumu.Count, tumu[0], tumu[^1]));
        var cuz = IndirmePlani.KapsamAnahtarlari(IndirmeKapsami.CuzKumesi([30]), AyetSayisi);
        Assert.Equal((564, "078001.mp3", "114006.mp3"), (cuz.Count, cuz[0], cuz[^1]));
    }

    [Fact]
    public void Scope_SurasAndJuzMergedInOrderWithoutRepeats_InvalidSkipped()
    {
        // Sura 0, sura 115 and juz 31 are ignored. Juz 1 covers sura 1 and 2:1–141, which already
        // lie inside the listed suras. The result is 7 + 286 keys in ordinal order.
        var kapsam = new IndirmeKapsami { Sureler = [2, 0, 115], Cuzler = [1, 31] };
        var anahtarlar = IndirmePlani.KapsamAnahtarlari(kapsam, AyetSayisi);
        Assert.Equal(7 + 286, anahtarlar.Count);
        Assert.Equal(anahtarlar.Order(StringComparer.Ordinal), anahtarlar);
        Assert.Equal(("001001.mp3", "002286.mp3"), (anahtarlar[0], anahtarlar[^1]));
    }

    [Fact]
    public void Plan_SkipsCached_SumsKnownSizes()
    {
        var kapsam = IndirmeKapsami.SureKumesi([1]);
        // Sizes: 100 for one file, -1 and null counted as unknown, and 200 for the rest; 001007 is
        // cached. That gives six keys totalling 100 + 3 × 200 = 700, with 2 unknown.
        long? Boyut(string a) => a switch { "001001.mp3" => 100, "001002.mp3" => -1, "001003.mp3" => null, _ => 200 };
        var plan = IndirmePlani.Plan(kapsam, AyetSayisi, a => a == "001007.mp3", Boyut);
        Assert.Equal(["001001.mp3", "001002.mp3", "001003.mp3", "001004.mp3", "001005.mp3", "001006.mp3"], plan.IndirilecekAnahtarlar);
        Assert.Equal(((long?)700, 2), (plan.ToplamBayt, plan.BilinmeyenBoyutSayisi));
        // All sizes unknown gives a null total, while nothing left to fetch gives 0.
        Assert.Null(IndirmePlani.Plan(kapsam, AyetSayisi, _ => false, _ => null).ToplamBayt);
        Assert.Equal(0, IndirmePlani.Plan(kapsam, AyetSayisi, _ => true, _ => null).ToplamBayt);
    }

    /// <summary>
    /// Only exactly six digits followed by ".mp3" parse, and a parsed key rebuilds through Anahtar.
    /// </summary>
    [Theory]
    [InlineData("002255.mp3", true, 2, 255)]
    [InlineData("2255.mp3", false, 0, 0)]
    [InlineData("+02255.mp3", false, 0, 0)]
    [InlineData("002255.wav", false, 0, 0)]
    public void Key_SuraAndVerseFromFileName(string anahtar, bool gecerli, int sure, int ayet)
    {
        Assert.Equal(gecerli, IndirmePlani.AnahtarCoz(anahtar, out var s, out var a));
        if (gecerli) Assert.Equal((sure, ayet, anahtar), (s, a, IndirmePlani.Anahtar(s, a)));
    }

    /// <summary>
    /// A verse counts as cached if its own file or a combined file for its sura exists. A key that
    /// does not parse is never cached.
    /// </summary>
    [Theory]
    [InlineData("002255.mp3", true, false, true)]
    [InlineData("002255.mp3", false, true, true)]
    [InlineData("002255.mp3", false, false, false)]
    [InlineData("bozuk.mp3", false, true, false)]
    public void Cache_VerseFileOrCombinedSuraFile(string anahtar, bool ayetVar, bool sure2Var, bool beklenen)
        => Assert.Equal(beklenen, IndirmePlani.OnbellekteVarMi(anahtar, _ => ayetVar, s => s == 2 && sure2Var));

    /// <summary>
    /// Free space must be at least the required size plus a tenth plus a 50 MB reserve: 100 MB
    /// needs 160 MB. An unknown free size is accepted.
    /// </summary>
    [Theory]
    [InlineData(100L, 160L, true)]
    [InlineData(100L, 159L, false)]
    [InlineData(100L, null, true)]
    public void Disk_NeedsSizePlusATenthPlusReserve(long gerekliMb, long? bosMb, bool yeter)
        => Assert.Equal(yeter, IndirmePlani.DiskYeterliMi(gerekliMb << 20, bosMb << 20));

    /// <summary>
    /// With Wi-Fi only, Wi-Fi is allowed and an unknown connection is refused. Otherwise cellular
    /// is allowed and no connection is refused.
    /// </summary>
    [Theory]
    [InlineData(BaglantiTuru.Wifi, true, true)]
    [InlineData(BaglantiTuru.Bilinmiyor, true, false)]
    [InlineData(BaglantiTuru.Hucresel, false, true)]
    [InlineData(BaglantiTuru.Yok, false, false)]
    public void Connection_WifiOnlyRule(BaglantiTuru tur, bool yalnizWifi, bool izin)
        => Assert.Equal(izin, IndirmePlani.IzinVarMi(tur, yalnizWifi));
}
