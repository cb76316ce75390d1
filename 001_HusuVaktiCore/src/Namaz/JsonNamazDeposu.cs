/*
 * Stores prayer records in one JSON file, guarded by a per-instance lock. Yukle reads and
 * validates the file and records whether it could be read. Kaydet checks that record, so Yukle has
 * to run first for an unreadable file to be protected. Writes go to a temporary file, which then
 * replaces or becomes the main file.
 */
using System;
using System.IO;
using System.Text.Json;

namespace HusuVakti.Core.Namaz;

/// <summary>
/// <see cref="INamazDeposu"/> için JSON dosyası.
///
/// İlk çalıştırmada dosya yoktur: boş veri döner. Okunamayan dosyanın
/// üzerine <see cref="Kaydet"/> yazmayı reddeder; şeması tanınmayan veya
/// bozuk dosya kenara alınır ve boş veri döner.
/// </summary>
public sealed class JsonNamazDeposu : INamazDeposu
{
    private static readonly JsonSerializerOptions Secenekler = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Tanınan şema sürümü; üstü bozuk veri sayılır.</summary>
    public const int GuncelSemaSurumu = 1;

    private readonly string _yol;
    private readonly object _kilit = new();
    /// <summary>
    /// Set only when the file existed but reading threw an I/O or access error, and cleared at the
    /// start of every Yukle.
    /// </summary>
    private bool _okunamadi;

    public JsonNamazDeposu(string dosyaYolu)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dosyaYolu);
        _yol = dosyaYolu;
    }

    public NamazDeposuVerisi Yukle()
    {
        lock (_kilit)
        {
            _okunamadi = false;
            if (!File.Exists(_yol))
                return new();

            string metin;
            try
            {
                metin = Depolama.DosyaOkuyucu.MetniOku(_yol);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _okunamadi = true; // okunamayan dosyanın üzerine boş veri yazılmaz
                return new();
            }

            try
            {
                var veri = JsonSerializer.Deserialize<NamazDeposuVerisi>(metin, Secenekler);
                // A null result or a version below 1 or above GuncelSemaSurumu is handled like
                // malformed JSON and moves the file aside.
                if (veri is null || veri.SemaSurumu < 1 || veri.SemaSurumu > GuncelSemaSurumu)
                    throw new JsonException("Şema sürümü tanınmıyor.");
                // Missing collections become empty ones, so callers such as KazaSayaci can use
                // them directly.
                veri.Kilinan ??= new();
                veri.Borc ??= new();
                return veri;
            }
            catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException or NotSupportedException)
            {
                // The bad file is renamed to .bozuk, overwriting any earlier one, so the next
                // Kaydet writes a fresh file instead of replacing it.
                BozukYedekle();
                return new();
            }
        }
    }

    public void Kaydet(NamazDeposuVerisi veri)
    {
        ArgumentNullException.ThrowIfNull(veri);
        lock (_kilit)
        {
            // If the unreadable file has since disappeared, the save is allowed.
            if (_okunamadi && File.Exists(_yol))
                throw new IOException("Kayıt dosyası açılışta okunamadı; mevcut verinin üzerine yazılmaz.");

            // Each save stamps the current schema version onto the caller's object.
            veri.SemaSurumu = GuncelSemaSurumu;
            var dizin = Path.GetDirectoryName(Path.GetFullPath(_yol));
            if (!string.IsNullOrEmpty(dizin))
                Directory.CreateDirectory(dizin);

            // Önce geçici dosyaya yazılır, sonra ana dosyanın yerine konur;
            // yazma yarıda kalırsa ana dosya bozulmaz.
            var gecici = _yol + ".tmp";
            File.WriteAllText(gecici, JsonSerializer.Serialize(veri, Secenekler));
            // File.Replace needs an existing destination, so the first save moves the temporary
            // file into place instead.
            if (File.Exists(_yol))
                File.Replace(gecici, _yol, destinationBackupFileName: null);
            else
                File.Move(gecici, _yol);
        }
    }

    private void BozukYedekle()
    {
        try
        {
            File.Move(_yol, _yol + ".bozuk", overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Taşınamazsa dosya yerinde kalır.
        }
    }
}
