/*
 * Stores JSON strings by key in a SQLite table and mirrors every write and delete in an in-memory
 * dictionary. The table is created on first use. After any SQLite failure the disk layer stays off
 * for the life of the instance, and from then on reads, writes and deletes use only the
 * dictionary.
 */
using SQLite;

namespace HusuVakti.App.Services;

/// <summary>SQLite önbellek kaydı: anahtar, JSON içerik ve kayıt zamanı.</summary>
public sealed class OnbellekAyKaydi
{
    [PrimaryKey]
    public string Anahtar { get; set; } = "";

    public string Json { get; set; } = "";

    /// <summary>
    /// Stored as ticks because the connection is opened with storeDateTimeAsTicks.
    /// </summary>
    public DateTime KaydedilmeUtc { get; set; }
}

/// <summary>Vakit önbelleği — SQLite hatalarında bellek içi sözlüğe düşer.</summary>
public sealed class VakitCacheDb
{
    private readonly SQLiteAsyncConnection? _baglanti;
    private bool _hazir;
    private bool _diskKapali;
    private readonly SemaphoreSlim _initKilidi = new(1, 1);
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _bellekOnbellek = new();

    public VakitCacheDb()
    {
        try
        {
            var yol = Path.Combine(FileSystem.AppDataDirectory, "husuvakti-vakit-cache.db3");
            // If this throws, _baglanti stays null and the disk is marked off, so HazirlaAsync
            // always returns false afterwards.
            _baglanti = new SQLiteAsyncConnection(yol, storeDateTimeAsTicks: true);
        }
        catch (Exception ex)
        {
            DiskiKapat(ex, "bağlantı kurulamadı");
        }
    }

    public bool DiskOnbellegiCalisiyor => !_diskKapali;

    private async Task<bool> HazirlaAsync()
    {
        // This fast path skips the semaphore; the check is repeated inside the lock so that two
        // first callers create the table only once.
        if (_hazir)
            return true;
        if (_diskKapali || _baglanti is null)
            return false;

        await _initKilidi.WaitAsync();
        try
        {
            if (!_hazir && !_diskKapali)
            {
                await _baglanti.CreateTableAsync<OnbellekAyKaydi>();
                _hazir = true;
            }
        }
        catch (Exception ex)
        {
            DiskiKapat(ex, "tablo oluşturulamadı");
        }
        finally
        {
            _initKilidi.Release();
        }

        // False when table creation failed, because DiskiKapat ran in the catch.
        return _hazir;
    }

    public async Task<string?> GetirAsync(string anahtar)
    {
        if (await HazirlaAsync())
        {
            try
            {
                var kayit = await _baglanti!.FindAsync<OnbellekAyKaydi>(anahtar);
                if (kayit is not null)
                    return kayit.Json;
            }
            catch (Exception ex)
            {
                DiskiKapat(ex, "okuma başarısız");
            }
        }

        // Reached on a disk miss as well as when the disk is off, so a value held only in memory
        // is still returned.
        return _bellekOnbellek.GetValueOrDefault(anahtar);
    }

    public async Task KaydetAsync(string anahtar, string json)
    {
        // Written to memory first, so the value survives even if the disk write below fails.
        _bellekOnbellek[anahtar] = json;

        if (!await HazirlaAsync())
            return;

        try
        {
            await _baglanti!.InsertOrReplaceAsync(new OnbellekAyKaydi
            {
                Anahtar = anahtar,
                Json = json,
                KaydedilmeUtc = DateTime.UtcNow
            });
        }
        catch (Exception ex)
        {
            DiskiKapat(ex, "yazma başarısız");
        }
    }

    public async Task SilAsync(string anahtar)
    {
        _bellekOnbellek.TryRemove(anahtar, out _);

        if (!await HazirlaAsync())
            return;

        try
        {
            await _baglanti!.DeleteAsync<OnbellekAyKaydi>(anahtar);
        }
        catch (Exception ex)
        {
            DiskiKapat(ex, "silme başarısız");
        }
    }

    private void DiskiKapat(Exception ex, string asama)
    {
        // Only the first failure is logged; the flag is never cleared, so the disk stays off until
        // a new instance is created.
        if (_diskKapali)
            return;
        _diskKapali = true;
        Gunluk.Hata("vakit-onbellek", ex, $"SQLite disk önbelleği devre dışı ({asama}) — bellek önbelleğine düşüldü");
    }
}
