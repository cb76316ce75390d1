/*
 * Lazily creates one SqliteHadisServisi over the prepared dua database and hands the same instance
 * to every caller.
 */
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Hadisler;

namespace HusuVakti.App.Services;

/// <summary>
/// Dua veritabanı üzerinde tek bir <see cref="IHadisServisi"/> örneğini
/// ilk istekte hazırlar ve paylaştırır.
/// </summary>
public sealed class DuaServisiFabrikasi
{
    private readonly SemaphoreSlim _kilit = new(1, 1);
    private IHadisServisi? _servis;

    public async Task<IHadisServisi> GetAsync()
    {
        if (_servis is not null)
        {
            return _servis;
        }

        // The unlocked check serves later calls cheaply. The lock and ??= ensure that concurrent
        // first calls prepare the database only once; if preparation throws, _servis stays null
        // and the next call tries again.
        await _kilit.WaitAsync();
        try
        {
            _servis ??= new SqliteHadisServisi(await DuaVeritabani.HazirlaAsync());
            return _servis;
        }
        finally
        {
            _kilit.Release();
        }
    }
}
