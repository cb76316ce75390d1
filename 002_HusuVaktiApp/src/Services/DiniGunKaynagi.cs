/*
 * Loads the packaged religious-day JSON once, under a semaphore, and serves the parsed list from
 * memory afterwards; a failed load returns an empty list and is retried on the next call.
 */
using HusuVakti.Core.DiniGunler;
using Microsoft.Maui.Storage;

namespace HusuVakti.App.Services;

/// <summary>
/// Uygulama paketine gömülü dini günler listesini bir kez okur ve bellekte tutar.
/// </summary>
public sealed class DiniGunKaynagi
{
    private readonly SemaphoreSlim _kilit = new(1, 1);
    private DiniGunListesi? _liste;

    /// <summary>
    /// Paket dosyası okunamaz ya da bozuksa hata fırlatılmaz,
    /// <see cref="DiniGunListesi.Bos"/> döner.
    /// </summary>
    public async Task<DiniGunListesi> GetirAsync()
    {
        // The semaphore makes concurrent first calls wait for a single read instead of each
        // reading the file.
        await _kilit.WaitAsync();
        try
        {
            if (_liste is not null)
            {
                return _liste;
            }

            using Stream akis = await FileSystem.OpenAppPackageFileAsync("dini-gunler.json");
            using var okuyucu = new StreamReader(akis);
            string icerik = await okuyucu.ReadToEndAsync();
            DiniGunOkumaSonucu sonuc = DiniGunListesi.Oku(icerik);
            if (!sonuc.Basarili)
            {
                // A parse failure is turned into an exception so that it goes through the same
                // logging and empty-list path as an I/O failure.
                throw new InvalidDataException(sonuc.Hata);
            }

            return _liste = sonuc.Liste;
        }
        catch (Exception ex)
        {
            // Liste saklanmaz; bir sonraki çağrı yeniden dener.
            Gunluk.Hata("dini-gunler", ex, "liste okunamadı; sonraki çağrıda yeniden denenecek");
            // _liste stays null here, which is what makes the next call read the file again.
            return DiniGunListesi.Bos;
        }
        finally
        {
            _kilit.Release();
        }
    }
}
