/*
 * Checks the dhikr core types in the way the app drives them. The counter, the auto-counter that
 * wraps it, the tempo learner and the tesbihat step sequence are each built fresh and stepped
 * through taps or elapsed time. The history tests check day keys, streaks and loading. The list
 * import tests check parsing and skip reasons, and the delete and JSON store tests check what
 * survives. The only shared state is the temp folder, which xUnit recreates for each test because
 * it constructs a new class instance per test.
 */
using System.Globalization;
using System.Text.Json;
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Zikir;

namespace HusuVakti.Tests;

public class ZikirTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder under the system temp path, and Dispose removes it with all
    /// its contents.
    /// </summary>
    private readonly DirectoryInfo _klasor = Directory.CreateTempSubdirectory("hv-zikir-");

    public void Dispose() => _klasor.Delete(recursive: true);

    // 23:30 Istanbul time on the given day of March 2025.
    private static IClock Saat(int gun) => Fixtures.Clock(new DateTimeOffset(2025, 3, gun, 23, 30, 0, TimeSpan.FromHours(3)));

    [Fact]
    public void Counter_TargetCompletesARound_UndoRestoresTheRound()
    {
        // With target 3, the third tap completes a round: count wraps to 0, the round becomes 1
        // and the session total reaches 3; undo reverses the wrap to count 2, round 0 and total 2.
        var sayac = new ZikirSayaci(hedef: 3);
        sayac.Arttir();
        sayac.Arttir();
        Assert.Equal(new ZikirSayimSonucu(true, true, true, 0), sayac.Arttir());
        Assert.Equal((0, 1, 3), (sayac.Sayim, sayac.Tur, sayac.OturumToplami));

        Assert.True(sayac.GeriAl());
        Assert.Equal((2, 0, 2), (sayac.Sayim, sayac.Tur, sayac.OturumToplami));
    }

    [Fact]
    public void Counter_StopAtTarget_IgnoresExtraTapsUntilTargetRaised()
    {
        // When the counter stops at the target, the second tap holds the count at 2 and the
        // round-complete flag stays false. Further taps report Artti false and change nothing.
        var sayac = new ZikirSayaci(hedef: 2, hedefteDur: true);
        sayac.Arttir();
        Assert.Equal(new ZikirSayimSonucu(true, true, false, 2), sayac.Arttir());
        Assert.False(sayac.Arttir().Artti);
        Assert.Equal((2, 0, 2), (sayac.Sayim, sayac.Tur, sayac.OturumToplami));

        // Raising the target clears the undo history and lets counting resume from 2 to 3.
        sayac.HedefDegistir(5);
        Assert.False(sayac.GeriAlinabilir);
        Assert.True(sayac.Arttir().Artti);
        Assert.Equal(3, sayac.Sayim);
    }

    /// <summary>
    /// A restored count of 25 against a target of 10 becomes 2 rounds with 5 left when wrapping, or
    /// is clamped to 10 with no rounds when stopping at the target.
    /// </summary>
    [Theory]
    [InlineData(false, 25, 2, 5)]
    [InlineData(true, 25, 0, 10)]
    public void Counter_RestoredCount_NormalisedToTarget(bool hedefteDur, int sayim, int tur, int beklenen)
    {
        var sayac = new ZikirSayaci(10, hedefteDur, sayim);
        Assert.Equal((tur, beklenen), (sayac.Tur, sayac.Sayim));
    }

    [Fact]
    public void AutoCounter_CountsWholeIntervals_KeepsRemainderOverPause()
    {
        // Ticks are 1000 ms apart. Time fed before Baslat or while paused counts nothing, and a
        // second Baslat returns false.
        var oto = new OtomatikSayac(new ZikirSayaci(), 1000);
        var olay = 0;
        oto.Sayildi += (_, _) => olay++;
        Assert.Equal(0, oto.Ilerle(TimeSpan.FromSeconds(5)));
        Assert.True(oto.Baslat());
        Assert.False(oto.Baslat());
        // 2500 ms yields 2 ticks, and the 500 ms remainder is kept through the pause. After Devam,
        // another 500 ms completes the third tick, so the event has fired 3 times.
        Assert.Equal(2, oto.Ilerle(TimeSpan.FromMilliseconds(2500)));
        Assert.True(oto.Duraklat());
        Assert.Equal(0, oto.Ilerle(TimeSpan.FromSeconds(5)));
        Assert.True(oto.Devam());
        Assert.Equal(1, oto.Ilerle(TimeSpan.FromMilliseconds(500)));
        Assert.Equal((3, 3), (olay, oto.Sayac.Sayim));
        // Time piled up during sleep is capped at 30 seconds.
        Assert.Equal(30, oto.Ilerle(TimeSpan.FromMinutes(2)));
        Assert.Throws<ArgumentOutOfRangeException>(() => oto.AralikMs = OtomatikSayac.AralikEnAzMs - 1);
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void AutoCounter_StopsAtTarget(bool hedefteOtomatikDur, bool sayacHedefteDur)
    {
        // Either the auto-counter's own stop flag or the counter's stop-at-target setting ends the
        // run at 3 of 10 possible ticks and leaves the state at Durdu.
        var oto = new OtomatikSayac(new ZikirSayaci(3, sayacHedefteDur)) { HedefteOtomatikDur = hedefteOtomatikDur };
        oto.Baslat();
        Assert.Equal(3, oto.Ilerle(TimeSpan.FromSeconds(10)));
        Assert.Equal(OtomatikSayacDurumu.Durdu, oto.Durum);
    }

    /// <summary>
    /// Per the rows: four taps around 440 ms suggest 440, three intervals suggest nothing, and a
    /// widely spread set suggests nothing. Fast 150 ms taps give 300. The 10_001 and 0 outliers are
    /// ignored, and a later run of 450 ms taps wins over earlier 2000 ms taps.
    /// </summary>
    [Theory]
    [InlineData(new[] { 420, 430, 445, 460 }, 440)]
    [InlineData(new[] { 400, 450, 500 }, null)]
    [InlineData(new[] { 400, 450, 500, 820 }, null)]
    [InlineData(new[] { 150, 150, 150, 150 }, 300)]
    [InlineData(new[] { 500, 500, 10_001, 600, 600, 600, 600 }, 600)]
    [InlineData(new[] { 500, 0, 600, 600, 600, 600 }, 600)]
    [InlineData(new[] { 2000, 2000, 2000, 2000, 450, 450, 450, 450, 450, 450, 450, 450, 450 }, 450)]
    public void Tempo_SuggestsIntervalFromTaps(int[] araliklarMs, int? beklenen)
    {
        var tempo = new TempoOgrenici();
        var an = DateTimeOffset.UnixEpoch;
        // The first tap only sets the starting instant; every later tap adds one interval.
        tempo.Dokunus(an);
        foreach (var ms in araliklarMs) tempo.Dokunus(an = an.AddMilliseconds(ms));
        Assert.Equal(beklenen, tempo.OneriMs());
    }

    [Fact]
    public void Tesbihat_StepByStep_UndoReturnsToPreviousStep()
    {
        // Result fields here read as: counted, current step id, step finished, sequence finished.
        // Finishing step a moves to index 1 with count 0.
        var sira = new TesbihatSirasi([new TesbihatAdimi("a", 2), new TesbihatAdimi("b", 1)]);
        Assert.Equal(new TesbihatSonucu(true, "a", false, false), sira.Arttir());
        Assert.Equal(new TesbihatSonucu(true, "a", true, false), sira.Arttir());
        Assert.Equal((1, 0), (sira.AdimIndex, sira.Sayim));
        Assert.Equal(new TesbihatSonucu(true, "b", true, true), sira.Arttir());
        Assert.Equal((true, 0), (sira.Tamamlandi, sira.KalanSayim));
        Assert.False(sira.Arttir().Artti);

        // Undo from the finished state returns to b. A second undo goes back into a with count 1,
        // not to the start of b.
        Assert.Equal("b", sira.GeriAl()?.ZikirId);
        Assert.Equal("a", sira.GeriAl()?.ZikirId);
        Assert.Equal((0, 1, false), (sira.AdimIndex, sira.Sayim, sira.Tamamlandi));
    }

    /// <summary>
    /// Saved progress is normalised. A full count on step 0 advances to step 1. A full count on the
    /// last step marks the sequence done. An out-of-range index 7 lands on step 1 with count 0 and
    /// not done.
    /// </summary>
    [Theory]
    [InlineData(0, 2, 1, 0, false)]
    [InlineData(1, 1, 1, 1, true)]
    [InlineData(7, 0, 1, 0, false)]
    public void Tesbihat_RestoredFromSavedProgress(int adim, int sayim, int beklenenAdim, int beklenenSayim, bool tamam)
    {
        var sira = new TesbihatSirasi([new TesbihatAdimi("a", 2), new TesbihatAdimi("b", 1)], adim, sayim);
        Assert.Equal((beklenenAdim, beklenenSayim, tamam), (sira.AdimIndex, sira.Sayim, sira.Tamamlandi));
    }

    [Fact]
    public void History_DayTotalsStreakAndUndo()
    {
        var gecmis = new ZikirGecmisi();
        // Ekle without a count adds 1, so the totals are 33 + 1 + 10 + 5 = 49, and day 12 alone is
        // 15.
        gecmis.Ekle("a", Saat(10), 33);
        gecmis.Ekle("b", Saat(11));
        var gun = gecmis.Ekle("a", Saat(12), 10);
        gecmis.Ekle("b", Saat(12), 5);
        Assert.Equal((10, 15, 49), (gecmis.Bugun("a", Saat(12)), gecmis.BugunToplam(Saat(12)), gecmis.TumZamanlar()));
        // Days 10 to 12 are consecutive, so the streak on day 13 is 3 even though day 13 has no
        // entry. Son30Gun ends on day 13, so day 12 is the second-to-last entry.
        Assert.Equal(3, gecmis.Seri(Saat(13)));
        var son30 = gecmis.Son30Gun(Saat(13), "a");
        Assert.Equal((30, new ZikirGunToplami(gun, 10)), (son30.Count, son30[^2]));

        // Removing 50 from a's day-12 count of 10 only empties that day, so a's total drops to 33,
        // not below it. Emptying b's day 12 as well leaves day 12 blank, which breaks the streak
        // to 0.
        gecmis.Eksilt("a", gun, 50);
        gecmis.Eksilt("b", gun, 5);
        Assert.Equal((33, 0), (gecmis.TumZamanlar("a"), gecmis.Seri(Saat(13))));
    }

    [Fact]
    public void History_WrittenUnderHijriCulture_ReadBackUnderInvariant()
    {
        var onceki = CultureInfo.CurrentCulture;
        try
        {
            // ar-SA's default calendar is not Gregorian, so this test shows that the day keys
            // written by Aktar do not depend on the current culture. The finally block restores
            // the culture so other tests are unaffected.
            CultureInfo.CurrentCulture = new CultureInfo("ar-SA");
            var gecmis = new ZikirGecmisi();
            gecmis.Ekle("a", Saat(10), 7);
            var ham = gecmis.Aktar();

            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal(7, ZikirGecmisi.Icerden(ham).Bugun("a", Saat(10)));
        }
        finally
        {
            CultureInfo.CurrentCulture = onceki;
        }
    }

    [Fact]
    public void History_Load_SkipsBadDaysAndNonPositiveCounts()
    {
        // Only the zero-padded yyyy-MM-dd key with a positive count survives. b has no valid day,
        // so it disappears from the export entirely.
        var gecmis = ZikirGecmisi.Icerden(new Dictionary<string, Dictionary<string, long>>
        {
            ["a"] = new() { ["2025-03-10"] = 5, ["10.03.2025"] = 7, ["2025-03-11"] = 0, ["2025-03-12"] = -3 },
            ["b"] = new() { ["2025-3-10"] = 9 },
        });
        Assert.Equal(5, gecmis.TumZamanlar());
        Assert.Equal(["a"], gecmis.Aktar().Keys);
    }

    /// <summary>
    /// A trailing number, with or without a pipe, becomes the target. "A|B" has no number and keeps
    /// the whole text as its name, and 100000 is not taken as a target.
    /// </summary>
    [Theory]
    [InlineData("Subhanallah | 33", "Subhanallah", 33)]
    [InlineData("Estağfirullah 100 kez (sabah)", "Estağfirullah 100 kez (sabah)", 100)]
    [InlineData("A|B", "A|B", null)]
    [InlineData("Zikir 100000", "Zikir 100000", null)]
    public void ListImport_NameAndTargetFromLine(string satir, string ad, int? hedef)
        => Assert.Equal(new ZikirSatiri(ad, hedef), Assert.Single(ZikirListesiAyristirici.Ayristir(satir, []).Eklenecekler));

    [Fact]
    public void ListImport_SkipReasons_AndLinkAddedToExistingDhikr()
    {
        // Lines are numbered from 1 after splitting on CRLF.
        var metin = string.Join("\r\n",
            "Salavat", "   ", "SALAVAT", "Tevhid", new string('x', 151),
            "Ayetel Kürsi [Kuran 2:300]", "Fatiha [Kur'an 1:1-8]",
            "Tevhid [Kuran 112:1-4]", "Tevhid [Kuran 112:1]", "İhlas [kuran 112:1–4]", "[Kuran 1:1]");
        // The lambda reports 7 verses for surah 1 and 286 for any other. As a result, 2:300 and
        // 1:1-8 fail, while the existing name "tevhid " still matches "Tevhid".
        var sonuc = ZikirListesiAyristirici.Ayristir(metin, ["tevhid "], sureAyetSayisi: s => s == 1 ? 7 : 286);

        Assert.Equal([new ZikirSatiri("Salavat", null), new ZikirSatiri("İhlas", null, new KuranBagi(112, 1, 4))], sonuc.Eklenecekler);
        Assert.Equal(
            [(2, ZikirAtlamaNedeni.Bos), (3, ZikirAtlamaNedeni.Tekrar), (4, ZikirAtlamaNedeni.ZatenVar),
             (5, ZikirAtlamaNedeni.CokUzun), (6, ZikirAtlamaNedeni.GecersizKuranBagi), (7, ZikirAtlamaNedeni.GecersizKuranBagi),
             (9, ZikirAtlamaNedeni.ZatenVar), (11, ZikirAtlamaNedeni.Bos)],
            sonuc.Atlananlar.Select(a => (a.SatirNo, a.Neden)));

        var veri = new ZikirDeposuVerisi();
        veri.Zikirler.Add(new Zikir("z", "tevhid", null, null, 0, default));
        // BaglariEkle applies the one pending link to the stored dhikr whose name matched.
        Assert.Equal(1, ZikirVeriIslemleri.BaglariEkle(veri, sonuc.BagEklenecekler));
        Assert.Equal(new KuranBagi(112, 1, 4), veri.Zikirler[0].KuranBagi);
    }

    [Fact]
    public void ListImport_PastThe300thNonBlankLine_SkippedAtLimit()
    {
        var metin = "\n" + string.Join("\n", Enumerable.Range(1, 301).Select(i => $"Zikir{i}"));
        var sonuc = ZikirListesiAyristirici.Ayristir(metin, []);
        Assert.Equal(300, sonuc.Eklenecekler.Count);
        Assert.Equal(new AtlananZikirSatiri(302, "Zikir301", ZikirAtlamaNedeni.Sinir), sonuc.GorunenAtlananlar.Single());
    }

    [Theory]
    [InlineData("2:255", "2:255")]
    [InlineData(" 3 : 255 – 257 ", "3:255–257")]
    [InlineData("3:257-255", null)]
    [InlineData("115:1", null)]
    [InlineData("2:", null)]
    public void QuranLink_Parse(string metin, string? etiket)
    {
        // Spaces are trimmed and the label uses an en dash. A reversed range, surah 115 and a
        // missing verse are all rejected.
        Assert.Equal(etiket is not null, KuranBagi.TryAyristir(metin, out var bag));
        Assert.Equal(etiket, bag?.Etiket(null));
    }

    [Fact]
    public void Delete_RemovesHistoryCounterSelectionAndSteps()
    {
        var veri = new ZikirDeposuVerisi { AktifZikirId = "a" };
        veri.Zikirler.AddRange([new Zikir("a", "A", 33, null, 0, default), new Zikir("b", "B", 33, null, 1, default)]);
        veri.Gecmis["a"] = new() { ["2025-03-10"] = 3 };
        veri.Sayaclar["a"] = new() { Sayim = 4 };
        veri.Tesbihatlar.Add(new Tesbihat("t1", "Yalnız A", [new TesbihatAdimi("a", 33)], 0));
        veri.Tesbihatlar.Add(new Tesbihat("t2", "A ve B", [new TesbihatAdimi("a", 33), new TesbihatAdimi("b", 33)], 1, "hazir"));
        veri.TesbihatIlerlemeleri["t2"] = new() { AdimIndex = 1 };

        // Deleting a removes its history, counter and active selection, and drops t1, whose only
        // step was a. t2 keeps step b, loses its progress and its HazirAnahtar value. A second
        // delete finds nothing and returns false.
        Assert.True(ZikirVeriIslemleri.ZikirSil(veri, "a"));
        Assert.Equal("b", Assert.Single(veri.Zikirler).Id);
        Assert.Equal((0, 0, 0, (string?)null), (veri.Gecmis.Count, veri.Sayaclar.Count, veri.TesbihatIlerlemeleri.Count, veri.AktifZikirId));
        var kalan = Assert.Single(veri.Tesbihatlar);
        Assert.Equal(("t2", "b", (string?)null), (kalan.Id, Assert.Single(kalan.Adimlar).ZikirId, kalan.HazirAnahtar));
        Assert.False(ZikirVeriIslemleri.ZikirSil(veri, "a"));
    }

    [Fact]
    public void Store_SavedToZikirJsonAndReadBack()
    {
        // The subfolder alt does not exist yet, so Kaydet must create it.
        var yol = Path.Combine(_klasor.FullName, "alt", "zikir.json");
        var gecmis = new ZikirGecmisi();
        gecmis.Ekle("a", Saat(10), 33);
        var veri = new ZikirDeposuVerisi { AktifZikirId = "a", Gecmis = gecmis.Aktar() };
        veri.Zikirler.Add(new Zikir("a", "Salavat", 33, 7, 0, DateTimeOffset.UnixEpoch, "hazir", new KuranBagi(112, 1, 4), "not"));
        veri.Tesbihatlar.Add(new Tesbihat("t", "Sabah", [new TesbihatAdimi("a", 33)], 0));
        veri.Sayaclar["a"] = new() { Sayim = 5, Tur = 2, HedefteDur = true };
        veri.TesbihatIlerlemeleri["t"] = new() { Sayim = 9 };
        new JsonZikirDeposu(yol).Kaydet(veri);

        var okunan = new JsonZikirDeposu(yol).Yukle();
        // Serialising both objects with default options compares every saved field at once.
        Assert.Equal(JsonSerializer.Serialize(veri), JsonSerializer.Serialize(okunan));
        Assert.Equal(33, ZikirGecmisi.Icerden(okunan.Gecmis).Bugun("a", Saat(10)));
    }

    [Theory]
    [InlineData("{bozuk")]
    [InlineData("{\"SemaSurumu\":3}")]
    public void Store_BadFile_SetAsideAndEmptyDataReturned(string icerik)
    {
        // Both malformed JSON and a file with SemaSurumu 3 load as empty data, and the original
        // text is kept in a ".bozuk" copy. After that, Kaydet can write a new file.
        var yol = Path.Combine(_klasor.FullName, "zikir.json");
        File.WriteAllText(yol, icerik);
        var depo = new JsonZikirDeposu(yol);
        Assert.Empty(depo.Yukle().Zikirler);
        Assert.Equal(icerik, File.ReadAllText(yol + ".bozuk"));
        depo.Kaydet(new ZikirDeposuVerisi());
        Assert.True(File.Exists(yol));
    }

    [Fact]
    public void Store_FileUnreadableAtLoad_IsNotOverwritten()
    {
        var yol = Path.Combine(_klasor.FullName, "zikir.json");
        File.WriteAllText(yol, "{}");
        var depo = new JsonZikirDeposu(yol);
        // The exclusive lock makes Yukle unable to read the file. Even after the lock is released,
        // the store refuses to save, so the unread "{}" is left as it was.
        using (new FileStream(yol, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            depo.Yukle();
        Assert.Throws<IOException>(() => depo.Kaydet(new ZikirDeposuVerisi()));
        Assert.Equal("{}", File.ReadAllText(yol));
    }
}
