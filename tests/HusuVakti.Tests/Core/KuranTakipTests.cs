/*
 * Tests Quran progress tracking over one shared TakipVerisi, plus JSON storage and several pure
 * helpers. HatimTakibi derives khatm records from the set of juz read. EzberTakibi mirrors a
 * memorisation notebook into per-sura rows. TakipTablosu builds one summary row per sura, and
 * JsonTakipDeposu saves and loads the data as JSON with a schema check. Separate helpers for juz
 * boundaries, khatm summaries and daily vird targets are checked with fixed dates in March 2025.
 */
using System.Text.Json;
using HusuVakti.Core.Kuran;
using HusuVakti.Core.Kuran.Takip;

namespace HusuVakti.Tests;

public class KuranTakipTests : IDisposable
{
    /// <summary>
    /// Verse counts indexed by sura number minus one, so AyetSayisi(1) is 7.
    /// </summary>
    private static readonly int[] AyetSayilari =
    [
        7, 286, 200, 176, 120, 165, 206, 75, 129, 109, 123, 111, 43, 52, 99, 128, 111, 110, 98, 135, 112, 78, 118, 64,
        77, 227, 93, 88, 69, 60, 34, 30, 73, 54, 45, 83, 182, 88, 75, 85, 54, 53, 89, 59, 37, 35, 38, 29, 18, 45, 60,
        49, 62, 55, 78, 96, 29, 22, 24, 13, 14, 11, 11, 18, 12, 12, 30, 52, 52, 44, 28, 28, 20, 56, 40, 31, 50, 40, 46,
        42, 29, 19, 36, 25, 22, 17, 19, 26, 30, 20, 15, 21, 11, 8, 8, 19, 5, 8, 8, 11, 11, 8, 3, 9, 5, 4, 7, 3, 6, 3,
        5, 4, 5, 6,
    ];

    internal static int AyetSayisi(int sure) => AyetSayilari[sure - 1];

    private static readonly int[] Tumu = [.. Enumerable.Range(1, 30)];

    private static DateOnly Gun(int gun) => new(2025, 3, gun);

    /// <summary>
    /// Temp folder for the store tests, removed when the test class is disposed.
    /// </summary>
    private readonly DirectoryInfo _klasor = Directory.CreateTempSubdirectory("hv-takip-");

    public void Dispose() => _klasor.Delete(recursive: true);

    [Fact]
    public void Hatim_OpenedAndClosedFromJuzRead_ResetDropsOpenRecord()
    {
        var veri = new TakipVerisi();
        var hatim = new HatimTakibi(veri);
        // Esitle returns true only when the data changed. Juz 1 opens khatm 1, while repeats and
        // juz 31 are ignored. All 30 juz close it on day 3, and repeating that changes nothing.
        Assert.True(hatim.Esitle([1], Gun(1)));
        Assert.False(hatim.Esitle([1, 2, 2, 31], Gun(2)));
        Assert.True(hatim.Esitle(Tumu, Gun(3)));
        Assert.False(hatim.Esitle(Tumu, Gun(4)));
        Assert.Equal((1, Gun(1), Gun(3)), (hatim.TamamlananSayi, veri.Hatimler[0].Baslangic, veri.Hatimler[0].Bitis));

        // An empty set after a finished khatm changes nothing, and reading again opens khatm 2.
        // Emptying the set while it is open removes that open record.
        Assert.False(hatim.Esitle([], Gun(5)));
        Assert.True(hatim.Esitle([1], Gun(6)));
        Assert.Equal((2, Gun(6)), (hatim.Acik!.No, hatim.Acik.Baslangic));
        Assert.True(hatim.Esitle([], Gun(7)));
        Assert.Null(hatim.Acik);
        Assert.Equal(1, hatim.TamamlananSayi);
    }

    [Theory]
    [InlineData(1, false, true, false)]
    [InlineData(1, true, false, false)]
    [InlineData(5, false, false, false)]
    [InlineData(30, false, false, true)]
    public void Hatim_FirstSight_StartKnownOnlyFromOneJuz(int cuzSayisi, bool goc, bool baslangicBugun, bool bitti)
    {
        // The first sync always creates one record. The start day is set only when exactly juz 1
        // is read outside migration (goc), and all 30 juz close the record at once.
        var veri = new TakipVerisi();
        Assert.True(new HatimTakibi(veri).Esitle([.. Enumerable.Range(1, cuzSayisi)], Gun(1), goc));
        var kayit = Assert.Single(veri.Hatimler);
        Assert.Equal((1, baslangicBugun ? Gun(1) : null, bitti ? Gun(1) : null), (kayit.No, kayit.Baslangic, kayit.Bitis));
    }

    [Fact]
    public void Memorisation_RowsForNotebookSuras_MigratedRowsNotStamped()
    {
        var defter = new EzberDefteri();
        // The notebook marks 112:1–4 memorised and has a change at 2:255. A repeat is accepted for
        // sura 2 but refused for 115.
        defter.AralikAyarla(112, 1, 4, ezberlendi: true);
        defter.Degistir(2, 255);
        var veri = new TakipVerisi();
        var ezber = new EzberTakibi(veri);
        Assert.True(ezber.TekrarKaydet(2, Gun(1)));
        Assert.False(ezber.TekrarKaydet(115, Gun(1)));

        // A migration sync adds rows for the notebook's suras without start dates and flags them
        // Goc.
        Assert.True(ezber.Esitle(defter, Gun(2), goc: true));
        Assert.Equal((null, true), (ezber.Bul(112)!.Baslangic, ezber.Bul(112)!.Goc));
        Assert.Null(ezber.Bul(2)!.Baslangic);

        // A normal sync gives sura 2 today as its start and keeps its repeat count and last
        // repeat, while the migrated 112 row stays unstamped. A third sync finds nothing to
        // change.
        Assert.True(ezber.Esitle(defter, Gun(3)));
        Assert.Equal((Gun(3), 1, Gun(1)), (ezber.Bul(2)!.Baslangic, ezber.Bul(2)!.TekrarSayisi, ezber.Bul(2)!.SonTekrar));
        Assert.Null(ezber.Bul(112)!.Baslangic);
        Assert.False(ezber.Esitle(defter, Gun(4)));
    }

    [Fact]
    public void Table_114RowsAndMostReadOrder()
    {
        var veri = new TakipVerisi();
        // Rows come back in sura order. 112 takes its memorised count, 2, from the callback, and
        // 18 keeps its reading count and last-read day. Most-read order puts 1 (nine reads) first,
        // then 18 and 36 at three each, then unread sura 2.
        veri.Okumalar.AddRange([new() { SureNo = 36, Sayi = 3 }, new() { SureNo = 18, Sayi = 3, SonOkuma = Gun(2) }, new() { SureNo = 1, Sayi = 9 }]);
        veri.Ezberler.Add(new() { SureNo = 112, Baslangic = Gun(1), TekrarSayisi = 4 });
        var tablo = TakipTablosu.Olustur(veri, AyetSayisi, s => s == 112 ? 2 : 0);

        Assert.Equal(Enumerable.Range(1, 114), tablo.Select(s => s.SureNo));
        Assert.Equal(new TakipSatiri(112, 4, 0, null, 2, Gun(1), 4, null), tablo[111]);
        Assert.Equal(new TakipSatiri(18, 110, 3, Gun(2), 0, null, 0, null), tablo[17]);
        Assert.Equal([1, 18, 36, 2], TakipTablosu.EnCokOkunana(tablo).Take(4).Select(s => s.SureNo));
    }

    [Fact]
    public void Store_SavedToTakipJsonAndReadBack()
    {
        // Yeni is true for a missing file and false after saving. The reloaded data serialises
        // identically and still shows khatm 1 done and khatm 2 open.
        var yol = Path.Combine(_klasor.FullName, "takip.json");
        var veri = new JsonTakipDeposu(yol).Yukle();
        Assert.True(veri.Yeni);
        new HatimTakibi(veri).Esitle(Tumu, Gun(3));
        new HatimTakibi(veri).Esitle([1], Gun(4));
        new EzberTakibi(veri).TekrarKaydet(112, Gun(3));
        new OkumaTakibi(veri).Kaydet(36, OkumaKaynagi.Ayet, new DateTimeOffset(2025, 3, 3, 23, 0, 0, TimeSpan.FromHours(3)));
        new JsonTakipDeposu(yol).Kaydet(veri);

        var okunan = new JsonTakipDeposu(yol).Yukle();
        Assert.False(okunan.Yeni);
        Assert.Equal(JsonSerializer.Serialize(veri), JsonSerializer.Serialize(okunan));
        Assert.Equal((1, 2), (new HatimTakibi(okunan).TamamlananSayi, new HatimTakibi(okunan).Acik?.No));
    }

    [Theory]
    [InlineData("[1,2")]
    [InlineData("{\"SemaSurumu\":2}")]
    public void Store_BadFile_SetAsideAndMarkedNew(string icerik)
    {
        // Broken JSON or an unsupported SemaSurumu makes Yukle rename the file to ".bozuk" with
        // its content unchanged and return fresh data.
        var yol = Path.Combine(_klasor.FullName, "takip.json");
        File.WriteAllText(yol, icerik);
        Assert.True(new JsonTakipDeposu(yol).Yukle().Yeni);
        Assert.Equal(icerik, File.ReadAllText(yol + ".bozuk"));
        Assert.False(File.Exists(yol));
    }

    /// <summary>
    /// Juz 1 ends at 2:141, so 2:142 begins juz 2, and 78:1 opens juz 30.
    /// </summary>
    [Theory]
    [InlineData(2, 141, 1)]
    [InlineData(2, 142, 2)]
    [InlineData(78, 1, 30)]
    public void Juz_OfVerse(int sure, int ayet, int cuz) => Assert.Equal(cuz, CuzHesaplayici.CuzNo(sure, ayet));

    [Theory]
    [InlineData(1, 2, 141)]
    [InlineData(13, 14, 52)]
    [InlineData(30, 114, 6)]
    public void Hatim_JuzCompletesAtItsLastVerse(int cuz, int sure, int ayet)
    {
        // A juz counts as completed only at its last verse: TamamlananCuz gives the juz number
        // there and null one verse earlier.
        Assert.Equal(new AyetKonumu(sure, ayet), HatimIlerleme.CuzunSonAyeti(cuz, AyetSayisi));
        Assert.Equal(cuz, HatimIlerleme.TamamlananCuz(sure, ayet, AyetSayisi));
        Assert.Null(HatimIlerleme.TamamlananCuz(sure, ayet - 1, AyetSayisi));
    }

    [Fact]
    public void Hatim_Summary_IgnoresInvalidAndRepeatedJuz()
    {
        // Only distinct juz in 1..30 count, so {1, 1, 3, 40} gives 2 of 30. The third value is 2,
        // the first juz not yet read, and it becomes null once all 30 are read.
        Assert.Equal(new HatimOzeti(2, 30, 2), HatimIlerleme.Ozet([1, 1, 3, 40]));
        Assert.Equal(new HatimOzeti(30, 30, null), HatimIlerleme.Ozet(Tumu));
    }

    [Fact]
    public void Vird_AccumulatesWithoutRepeats_ResetsOnNewDay()
    {
        // Within a day pages and verses build up without repeats: page 5 counts once, 2:255 is
        // stored as 2255, and juz 31 is ignored. Two pages meet the target of 2, and a different
        // day starts from zero.
        var hedef = new VirdHedefi(VirdTuru.Sayfa, 2);
        var durum = VirdHesabi.Kaydet(new VirdDurumu(), Gun(1), sayfa: 5);
        durum = VirdHesabi.Kaydet(durum, Gun(1), sayfa: 5, ayet: new AyetKonumu(2, 255), cuz: 31);
        durum = VirdHesabi.Kaydet(durum, Gun(1), sayfa: 4);
        Assert.Equal([4, 5], durum.OkunanSayfalar);
        Assert.Equal([2255], durum.OkunanAyetler);
        Assert.Empty(durum.TamamlananCuzler);
        Assert.Equal(new VirdIlerlemesi(2, 2, true), VirdHesabi.Ilerleme(durum, hedef, Gun(1)));
        Assert.Equal(new VirdIlerlemesi(0, 2, false), VirdHesabi.Ilerleme(durum, hedef, Gun(2)));

        // Recording on a new day clears the day's lists but keeps the last reminder day.
        durum = VirdHesabi.Kaydet(VirdHesabi.HatirlatildiIsaretle(durum, Gun(1)), Gun(2), sayfa: 9);
        Assert.Equal([9], durum.OkunanSayfalar);
        Assert.Equal(Gun(1), durum.SonHatirlatmaGunu);
    }

    /// <summary>
    /// A reminder is due only from 20:00 onward, while fewer pages than the target are read, and
    /// not if one was already given that day.
    /// </summary>
    [Theory]
    [InlineData(19, 0, false, false)]
    [InlineData(20, 1, false, true)]
    [InlineData(21, 1, true, false)]
    [InlineData(21, 2, false, false)]
    public void Vird_ReminderAfterItsTimeWhileUnfinished_OncePerDay(int saat, int okunanSayfa, bool hatirlatildi, bool beklenen)
    {
        var durum = new VirdDurumu { SonHatirlatmaGunu = hatirlatildi ? Gun(1) : null };
        for (var s = 1; s <= okunanSayfa; s++) durum = VirdHesabi.Kaydet(durum, Gun(1), sayfa: s);
        var simdi = new DateTimeOffset(2025, 3, 1, saat, 0, 0, TimeSpan.FromHours(3));
        Assert.Equal(beklenen, VirdHesabi.HatirlatmaGerekliMi(durum, new VirdHedefi(VirdTuru.Sayfa, 2), simdi, new TimeOnly(20, 0)));
    }
}
