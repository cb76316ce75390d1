/*
 * Reads hadith or dua records from a read-only SQLite file (table Hadis, ordered by Sira then Id).
 * The ordered list is loaded once; previous and next follow that order, and unknown ids and the
 * ends of the list give null.
 */
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Icerik;
using SQLite;

namespace HusuVakti.Core.Hadisler;

public sealed class SqliteHadisServisi : IHadisServisi
{
    private readonly SQLiteAsyncConnection _baglanti;
    private IReadOnlyList<Hadis>? _onbellek;

    public SqliteHadisServisi(string dbYolu)
    {
        _baglanti = new SQLiteAsyncConnection(dbYolu, SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.SharedCache);
    }

    public async Task<IReadOnlyList<Hadis>> TumunuGetirAsync() =>
        _onbellek ??= await _baglanti.QueryAsync<Hadis>("SELECT * FROM Hadis ORDER BY Sira, Id");

    public async Task<Hadis?> GetirAsync(int id) =>
        (await TumunuGetirAsync()).FirstOrDefault(h => h.Id == id);

    public Task<Hadis?> SonrakiAsync(int id) => KomsuAsync(id, 1);

    public Task<Hadis?> OncekiAsync(int id) => KomsuAsync(id, -1);

    public async Task<Hadis?> GununHadisiAsync(IClock saat)
    {
        var tumu = await TumunuGetirAsync();
        return tumu.Count == 0 ? null : tumu[GunlukSecici.GununIndeksi(saat, tumu.Count)];
    }

    private async Task<Hadis?> KomsuAsync(int id, int adim)
    {
        var tumu = await TumunuGetirAsync();
        var i = tumu.ToList().FindIndex(h => h.Id == id);
        var j = i + adim;
        return i < 0 || j < 0 || j >= tumu.Count ? null : tumu[j];
    }
}
