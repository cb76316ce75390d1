/*
 * Tests prayer tracking through NamazTakibi, which joins a ledger of marked prayers (Defter), a
 * kaza counter (Kaza) and a store. JsonNamazDeposu keeps everything in namaz.json inside a
 * temporary folder owned by each test instance. Takip builds a tracker on a fixed clock seen in
 * Istanbul time, so "today" follows from the UTC instant it is given. Persistence is checked by
 * calling Kaydet, then building a new store and tracker on the same path.
 * KilinanDefteri.NamazGunuBul and KazaSayaci are also tested on their own.
 */
using HusuVakti.Core.Namaz;

namespace HusuVakti.Tests;

public sealed class NamazTests : IDisposable
{
    /// <summary>
    /// Created per test instance and deleted recursively in Dispose.
    /// </summary>
    private readonly string _klasor = Directory.CreateTempSubdirectory("hv-namaz-").FullName;
    private string Yol => Path.Combine(_klasor, "namaz.json");

    // Sunday 2026-03-15 14:00 in Istanbul.
    private static NamazTakibi Takip(INamazDeposu depo, string utc = "2026-03-15T11:00:00Z") =>
        new(depo, Fixtures.Clock(Fixtures.Instant(utc)));

    public void Dispose() => Directory.Delete(_klasor, true);

    [Fact]
    public void MarksAndKaza_SavedToNamazJsonAndReadBack()
    {
        var t = Takip(new JsonNamazDeposu(Yol));
        // At 11:00Z (14:00 in Istanbul) today is 2026-03-15.
        var bugun = t.Defter.Bugun;
        t.Defter.Isaretle(bugun, FarzVakti.Ogle);
        t.Kaza.Artir(FarzVakti.Sabah, 3);
        t.Kaydet();

        // The tracker is reloaded at 14:00 on the 16th, so the marks stored for the 15th must come
        // back from the file.
        var geri = Takip(new JsonNamazDeposu(Yol), "2026-03-16T11:00:00Z");
        Assert.True(geri.Defter.Kilindi(bugun, FarzVakti.Ogle));
        Assert.False(geri.Defter.Kilindi(bugun, FarzVakti.Ikindi));
        Assert.Equal(3, geri.Kaza.Borc(FarzVakti.Sabah));
        // With the 16th as today, index 5 holds the 15th: one prayer marked out of five.
        Assert.Equal(new GunOzeti(bugun, 1, 5), geri.Defter.Son7Gun()[5]);
    }

    [Fact]
    public void Ledger_MarkUnmarkAndRules()
    {
        var d = Takip(new JsonNamazDeposu(Yol)).Defter;
        var bugun = d.Bugun;

        // A day after today cannot be marked.
        Assert.Throws<ArgumentOutOfRangeException>(() => d.Isaretle(bugun.AddDays(1), FarzVakti.Sabah));
        Assert.False(d.Isaretle(bugun, FarzVakti.Vitir));           // vitir tracking off
        // Degistir toggles Aksam: the first call marks it and returns true, the second unmarks it
        // and returns false. GeriAl then returns false because nothing is left marked.
        Assert.True(d.Degistir(bugun, FarzVakti.Aksam));
        Assert.False(d.Degistir(bugun, FarzVakti.Aksam));
        Assert.False(d.GeriAl(bugun, FarzVakti.Aksam));

        d.VitirAcik = true;
        Assert.True(d.Isaretle(bugun, FarzVakti.Vitir));
        // The summary follows VitirAcik: 1 of 6 while vitir is on, and 0 of 5 once it is turned
        // off again.
        Assert.Equal(new GunOzeti(bugun, 1, 6), d.Ozet(bugun));
        d.VitirAcik = false;
        Assert.Equal(new GunOzeti(bugun, 0, 5), d.Ozet(bugun));
    }

    /// <summary>
    /// The prayer day changes at imsak. At 01:00 on the 16th, before 05:43, it is still the 15th.
    /// At exactly 05:43 it is the 16th. With no imsak time, the calendar date is used.
    /// </summary>
    [Theory]
    [InlineData("2026-03-16T01:00", "05:43", "2026-03-15")]   // before imsak: still yesterday's prayer day
    [InlineData("2026-03-16T05:43", "05:43", "2026-03-16")]
    [InlineData("2026-03-16T01:00", null, "2026-03-16")]
    public void PrayerDay_TurnsAtImsak(string yerel, string? imsak, string gun) =>
        Assert.Equal(Fixtures.Day(gun), KilinanDefteri.NamazGunuBul(
            DateTime.Parse(yerel, System.Globalization.CultureInfo.InvariantCulture),
            imsak is null ? null : Fixtures.Time(imsak)));

    [Fact]
    public void YesterdaysUnmarked_AddedToKazaOnceAndNotBeforeFirstDay()
    {
        // Both trackers share one store, so the second tracker sees what the first one saved.
        var depo = new JsonNamazDeposu(Yol);
        var ilk = Takip(depo);                                    // first use on the 15th
        Assert.Empty(ilk.Defter.DunIsaretsiz());                  // the 14th precedes the ledger
        ilk.Defter.Isaretle(ilk.Defter.Bugun, FarzVakti.Sabah);
        ilk.Defter.Isaretle(ilk.Defter.Bugun, FarzVakti.Ogle);
        ilk.Kaydet();

        // 01:00 on the 17th before imsak is still the prayer day of the 16th, so "yesterday" is the 15th.
        var t = Takip(depo, "2026-03-16T22:00:00Z");
        // Setting the imsak puts 01:00 local (22:00Z + 3) before it, so the prayer day is the
        // 16th.
        t.Defter.BugunImsak = Fixtures.Time("05:43");
        // Sabah and Ogle were marked on the 15th, so the other three prayers are returned in
        // prayer order.
        Assert.Equal([FarzVakti.Ikindi, FarzVakti.Aksam, FarzVakti.Yatsi], t.Defter.DunIsaretsiz());
        Assert.Equal(3, t.DunIsaretsizleriKazayaEkle());
        // A repeated call in the same state adds nothing, so yesterday's prayers are added to kaza
        // only once.
        Assert.Equal(0, t.DunIsaretsizleriKazayaEkle());
        Assert.Equal(3, t.Kaza.Toplam(t.Defter.AktifVakitler));
    }

    /// <summary>
    /// The count stays between 0 and 99999. 99990 + 50 stops at 99999, lowering by 5 from 2 stops
    /// at 0, Ayarla clamps both -5 and 200000, and KazaKildim returns false at 0 but lowers 2 to 1.
    /// </summary>
    [Theory]
    [InlineData(99990, "Artir", 50, 99999)]
    [InlineData(2, "Azalt", 5, 0)]
    [InlineData(2, "Ayarla", -5, 0)]
    [InlineData(2, "Ayarla", 200000, 99999)]
    [InlineData(0, "KazaKildim", 0, 0)]
    [InlineData(2, "KazaKildim", 0, 1)]
    public void KazaCount_StaysWithinZeroAndCap(int baslangic, string islem, int adet, int beklenen)
    {
        // KazaSayaci works directly on the data object, whose Borc dictionary is keyed by the
        // prayer's name as a string.
        var veri = new NamazDeposuVerisi();
        var k = new KazaSayaci(veri);
        k.Ayarla(FarzVakti.Yatsi, baslangic);
        switch (islem)
        {
            case "Artir": k.Artir(FarzVakti.Yatsi, adet); break;
            case "Azalt": k.Azalt(FarzVakti.Yatsi, adet); break;
            case "Ayarla": k.Ayarla(FarzVakti.Yatsi, adet); break;
            default: Assert.Equal(baslangic > 0, k.KazaKildim(FarzVakti.Yatsi)); break;
        }

        Assert.Equal(beklenen, k.Borc(FarzVakti.Yatsi));
        Assert.Equal(beklenen > 0, veri.Borc.ContainsKey("Yatsi"));   // zero is never stored
    }

    /// <summary>
    /// Broken JSON and an unknown schema version (2) are both set aside: the original text moves to
    /// namaz.json.bozuk and empty data is returned. The next save writes schema version 1.
    /// </summary>
    [Theory]
    [InlineData("{ not json")]
    [InlineData("""{"SemaSurumu":2,"Kilinan":{}}""")]
    public void Store_BadFile_SetAsideAndEmptyDataReturned(string icerik)
    {
        File.WriteAllText(Yol, icerik);
        var depo = new JsonNamazDeposu(Yol);

        var veri = depo.Yukle();
        Assert.Empty(veri.Kilinan);
        Assert.Equal(icerik, File.ReadAllText(Yol + ".bozuk"));
        depo.Kaydet(veri);
        Assert.Equal(1, new JsonNamazDeposu(Yol).Yukle().SemaSurumu);
    }

    [Fact]
    public void Store_FileUnreadableAtLoad_IsNotOverwritten()
    {
        File.WriteAllText(Yol, """{"SemaSurumu":1,"Borc":{"Sabah":7}}""");
        var depo = new JsonNamazDeposu(Yol);
        // FileShare.None locks the file against every other open, so the load cannot read it and
        // returns empty data without throwing.
        using (new FileStream(Yol, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.Empty(depo.Yukle().Borc);

        // The lock is gone by now, yet the save still throws because the earlier load failed, and
        // the stored 7 survives.
        Assert.Throws<IOException>(() => depo.Kaydet(new NamazDeposuVerisi()));
        Assert.Equal(7, depo.Yukle().Borc["Sabah"]);
    }
}
