/*
 * Checks that the data files shipped under Resources/Raw next to the test assembly can be read by
 * the app's own readers. The SQLite Quran database must answer surah, verse, page, search and
 * verse-of-the-day queries. The religious-days JSON must parse for 2026 and 2027, and must yield a
 * greeting on a holiday.
 */
using HusuVakti.Core.DiniGunler;
using HusuVakti.Core.Kuran;

namespace HusuVakti.Tests;

/// <summary>The shipped data, read by the app's own readers.</summary>
public class VeriTests
{
    /// <summary>
    /// Each data file is resolved relative to the test output folder, so it must be copied there
    /// with the build.
    /// </summary>
    private static string Raw(string dosya) => Path.Combine(AppContext.BaseDirectory, "Resources", "Raw", dosya);

    [Fact]
    public async Task QuranDatabase_SurahsPagesSearchAndVerseOfTheDay()
    {
        var kuran = new SqliteKuranSaglayici(Raw("kuran.db3"));

        var sureler = await kuran.SureleriGetirAsync();
        Assert.Equal(114, sureler.Count);
        // The verse counts of all 114 surahs must add up to 6236, so a surah row with a wrong
        // count fails here even if the surah count is right.
        Assert.Equal(6236, sureler.Sum(s => s.AyetSayisi));
        Assert.Equal(286, (await kuran.SureAyetleriGetirAsync(2)).Count);
        Assert.Equal(42, await kuran.AyetinSayfasiAsync(2, 255));
        var sayfa = await kuran.SayfaAyetleriAsync(1);
        // The first page must hold only verses of surah 1, and each of them must carry a non-blank
        // translation.
        Assert.Equal([1], sayfa.Select(a => a.SureNo).Distinct());
        Assert.All(sayfa, a => Assert.False(string.IsNullOrWhiteSpace(a.Meal)));
        Assert.Contains(await kuran.AyetAraAsync("Kürsî"), a => a.SureNo == 2 && a.AyetNo == 255);
        // Only checks that a verse comes back for a fixed noon in Istanbul, not which verse it is.
        Assert.NotNull(await kuran.GununAyetiAsync(Fixtures.Clock(Fixtures.IstanbulAt("12:00"))));
    }

    [Fact]
    public void ReligiousDays_ListCoversThisYearAndNext()
    {
        var sonuc = DiniGunListesi.Oku(File.ReadAllText(Raw("dini-gunler.json")));

        // The parse error is passed as the message, so a failed read shows why.
        Assert.True(sonuc.Basarili, sonuc.Hata);
        Assert.Equal([2026, 2027], sonuc.Liste.Yillar);
        Assert.Contains(sonuc.Liste.Gunler, g => g.Ad == "RAMAZAN BAYRAMI (1. Gün)" && g.Miladi == new DateOnly(2026, 3, 20));
        // The greeting lookup is fed the same parsed list, so it only passes if the holiday date
        // above matches a planned greeting.
        Assert.NotNull(TebrikPlani.GununTebrigi(new DateOnly(2026, 3, 20), sonuc.Liste));
    }
}
