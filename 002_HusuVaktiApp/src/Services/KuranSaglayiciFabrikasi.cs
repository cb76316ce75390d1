/*
 * Prepares the database file once and keeps a single SQLite-backed provider for the app's
 * lifetime, shared by every caller of GetAsync.
 */
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Kuran;

namespace HusuVakti.App.Services;

/// <summary>
/// SQLite veritabanını bir kez kurar ve aynı sağlayıcı örneğini kullanım boyunca korur.
/// </summary>
public sealed class KuranSaglayiciFabrikasi
{
    private readonly SemaphoreSlim _kilit = new(1, 1);
    private IKuranSaglayici? _saglayici;

    public async Task<IKuranSaglayici> GetAsync()
    {
        // Fast path once the provider exists.
        if (_saglayici is not null)
        {
            return _saglayici;
        }

        await _kilit.WaitAsync();
        try
        {
            // Checked again under the lock; if preparation throws, the field stays null and the
            // next call tries again.
            if (_saglayici is null)
            {
                string veritabaniYolu = await KuranVeritabani.HazirlaAsync();
                _saglayici = new SqliteKuranSaglayici(veritabaniYolu);
            }
        }
        finally
        {
            _kilit.Release();
        }

        return _saglayici;
    }
}
