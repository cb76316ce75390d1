/*
 * Tests the SQLite hadith service against throwaway database files, along with the in-memory
 * hadith search. Each test seeds a new file in a per-instance temp folder and then reads it back
 * through SqliteHadisServisi. The expected lists show the order is Sira ascending with Id breaking
 * ties, and neighbour lookups and the hadith of the day follow that same order.
 */
using HusuVakti.Core.Hadisler;
using SQLite;

namespace HusuVakti.Tests;

public class HadisTests : IDisposable
{
    private readonly DirectoryInfo _klasor = Directory.CreateTempSubdirectory("hv-hadis-");

    // The service's pooled connection stays open; on Windows the file may not delete.
    public void Dispose()
    {
        try { _klasor.Delete(recursive: true); } catch (IOException) { }
    }

    private static Hadis H(int id, int sira, string turkce = "", string? kaynak = null)
        => new() { Id = id, Sira = sira, Turkce = turkce, Kaynak = kaynak };

    private SqliteHadisServisi Servis(string ad, params Hadis[] hadisler)
    {
        var yol = Path.Combine(_klasor.FullName, ad);
        // The seeding connection is disposed before the service opens the same file.
        using (var db = new SQLiteConnection(yol))
        {
            db.CreateTable<Hadis>();
            db.InsertAll(hadisler);
        }
        return new SqliteHadisServisi(yol);
    }

    [Fact]
    public async Task Service_ListsBySira_NeighboursNullAtEndsAndForUnknownIds()
    {
        var servis = Servis("hadis.db3", H(10, 2), H(20, 1), H(5, 2), H(7, 3));
        Assert.Equal([20, 5, 10, 7], (await servis.TumunuGetirAsync()).Select(h => h.Id));
        // Neighbours follow the listing order: after 5 comes 10, and before 10 comes 5. The first
        // and last records, and ids not in the table, give null.
        Assert.Equal((10, 5), ((await servis.SonrakiAsync(5))?.Id, (await servis.OncekiAsync(10))?.Id));
        Assert.Null(await servis.OncekiAsync(20));
        Assert.Null(await servis.SonrakiAsync(7));
        Assert.Null(await servis.SonrakiAsync(99));
        Assert.Null(await servis.OncekiAsync(99));
        Assert.Equal(7, (await servis.GetirAsync(7))?.Id);
        Assert.Null(await servis.GetirAsync(99));
    }

    [Fact]
    public async Task Service_HadithOfTheDay_DayCountModuloListSize()
    {
        // 2025-01-07 is 6 days after 2025-01-01: 6 % 4 = 2, the third record in order.
        var saat = Fixtures.Clock(Fixtures.Instant("2025-01-07T23:00:00+03:00"));
        var servis = Servis("hadis.db3", H(10, 2), H(20, 1), H(5, 2), H(7, 3));
        Assert.Equal(10, (await servis.GununHadisiAsync(saat))?.Id);
        // An empty table gives no hadith of the day.
        Assert.Null(await Servis("bos.db3").GununHadisiAsync(saat));
    }

    /// <summary>
    /// Search fixtures: lower-case Turkish text, sources with circumflexes, and an upper-case
    /// dotless-I word.
    /// </summary>
    private static readonly Hadis[] Liste =
    [
        H(1, 1, "Namaz dinin direğidir.", "Tirmizî"),
        H(2, 2, "Ameller niyetlere göredir.", "Buhârî"),
        H(3, 3, "Allah göklerin ve yerin nûrudur; IŞIK üstüne ışıktır."),
    ];

    /// <summary>
    /// Matching ignores case and circumflexes and checks both translation and source: "BUHÂRÎ"
    /// finds the Buhârî source and "isik" finds "IŞIK".
    /// </summary>
    [Theory]
    [InlineData("namaz", new[] { 1 })]
    [InlineData("BUHÂRÎ", new[] { 2 })]
    [InlineData("isik", new[] { 3 })]
    [InlineData("yok", new int[0])]
    public void Search_FoldedMatchOnTranslationAndSource(string sorgu, int[] beklenen)
        => Assert.Equal(beklenen, HadisArama.Ara(Liste, sorgu).Select(h => h.Id));

    /// <summary>
    /// A whitespace-only query returns the very same list instance, not a filtered copy.
    /// </summary>
    [Fact]
    public void Search_BlankQuery_GivesListItself() => Assert.Same(Liste, HadisArama.Ara(Liste, " "));
}
