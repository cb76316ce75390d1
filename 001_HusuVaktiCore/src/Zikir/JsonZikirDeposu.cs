/*
 * Loads and saves the dhikr data as one JSON file, with every read and write done under a single
 * lock. Yukle returns default data when the file is missing, unreadable or unparsable. It moves an
 * unparsable file aside, and it sets a flag when the file could not be read at all. Kaydet checks
 * that flag first, then writes a temporary sibling file and swaps it in. Callers should call Yukle
 * before Kaydet, so that a read failure blocks the save that follows.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using HusuVakti.Core.Depolama;

namespace HusuVakti.Core.Zikir;

/// <summary>
/// <see cref="IZikirDeposu"/>'nun JSON dosyası uygulaması: tek <c>_kilit</c>, atomik yazma
/// (<c>.tmp</c> + <c>File.Replace/Move</c>), bozuk dosyanın kenara taşınması ve
/// okunamayan dosyanın üzerine asla yazmama kapısı.
/// </summary>
/// <remarks>
/// Şema 2 tesbihat alanlarını taşır; sürüm-1 dosya okununca tesbihat listeleri boş başlar.
/// </remarks>
public sealed class JsonZikirDeposu : IZikirDeposu
{
    /// <summary>Şu an yazılan şema sürümü.</summary>
    public const int GuncelSemaSurumu = 2;

    /// <summary>
    /// The same options are used for reading and writing, and case-insensitive matching lets
    /// properties bind whatever the casing of their names in the file.
    /// </summary>
    private static readonly JsonSerializerOptions Secenekler = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true,
    };

    private readonly string _yol;
    private readonly object _kilit = new();

    // Kayıt dosyası okunamadıysa o an yazmak mevcut veriyi SESSİZCE silerdi.
    // Bayrak tutulur; sonraki Yukle'ye kadar (dosya hâlâ varsa) Kaydet reddeder.
    private bool _okunamadi;

    public JsonZikirDeposu(string dosyaYolu)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dosyaYolu);
        _yol = dosyaYolu;
    }

    /// <inheritdoc />
    public ZikirDeposuVerisi Yukle()
    {
        lock (_kilit)
        {
            // The flag is cleared at the start of every load, so a later load that succeeds lifts
            // an earlier block on writing.
            _okunamadi = false;
            if (!File.Exists(_yol))
            {
                return new ZikirDeposuVerisi();
            }

            string metin;
            try
            {
                metin = DosyaOkuyucu.MetniOku(_yol);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Geçici erişilemezlik: asla silinmez-üzerine-yazılmaz.
                _okunamadi = true;
                // The returned data is empty, but the flag stays set, so Kaydet refuses to write
                // while the file exists.
                return new ZikirDeposuVerisi();
            }

            try
            {
                // Versions 1 and 2 are accepted; anything outside that range goes down the same
                // path as unparsable JSON.
                var veri = JsonSerializer.Deserialize<ZikirDeposuVerisi>(metin, Secenekler);
                // Tanınmayan şema sürümü bozuk dosya gibi ele alınır (taşı + varsayılan).
                if (veri is null || veri.SemaSurumu is < 1 or > GuncelSemaSurumu)
                {
                    throw new JsonException("Şema sürümü tanınmıyor.");
                }

                // Lists missing from older or partial files would otherwise stay null, and callers
                // could not iterate them.
                veri.Zikirler ??= [];
                veri.Gecmis ??= [];
                veri.Sayaclar ??= [];
                veri.Tesbihatlar ??= [];
                veri.TesbihatIlerlemeleri ??= [];
                return veri;
            }
            catch (Exception e) when (e is JsonException or ArgumentException
                                        or InvalidOperationException or NotSupportedException)
            {
                // After the move, the path is free, so Kaydet can write fresh data there;
                // _okunamadi stays false on this path.
                BozukYedekle();
                return new ZikirDeposuVerisi();
            }
        }
    }

    /// <inheritdoc />
    public void Kaydet(ZikirDeposuVerisi veri)
    {
        ArgumentNullException.ThrowIfNull(veri);

        lock (_kilit)
        {
            // The refusal only applies while the file still exists; if it has been removed since,
            // the write goes ahead.
            if (_okunamadi && File.Exists(_yol))
            {
                throw new IOException(
                    "Kayıt dosyası açılışta okunamadı; mevcut verinin üzerine yazılmaz.");
            }

            // The caller's object is stamped with the current version, so a loaded version-1
            // object is saved as version 2.
            veri.SemaSurumu = GuncelSemaSurumu;
            // Yolun DİZİNİ yoksa oluştur.
            var dizin = Path.GetDirectoryName(Path.GetFullPath(_yol));
            // GetDirectoryName returns null or empty for a root path, so there is nothing to
            // create in that case.
            if (!string.IsNullOrEmpty(dizin))
            {
                Directory.CreateDirectory(dizin);
            }

            var gecici = _yol + ".tmp";
            // The full content goes to the temporary file first, so the real file is never left
            // half-written.
            File.WriteAllText(gecici, JsonSerializer.Serialize(veri, Secenekler));
            if (File.Exists(_yol))
            {
                // File.Replace needs an existing destination, which is why a first save uses
                // File.Move instead; no backup copy is kept.
                File.Replace(gecici, _yol, destinationBackupFileName: null);
            }
            else
            {
                File.Move(gecici, _yol);
            }
        }
    }

    // Bozuk dosyayı tekrar tekrar okumamak için kenara taşı (varsa eski .bozuk'un üzerine).
    private void BozukYedekle()
    {
        try
        {
            // A previous .bozuk file is replaced, and failures are ignored so that the load still
            // returns defaults.
            File.Move(_yol, _yol + ".bozuk", overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
