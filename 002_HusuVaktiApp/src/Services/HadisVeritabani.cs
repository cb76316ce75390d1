/*
 * Copies the packaged hadis.db3 into the app data folder when the file is missing or its ".ver"
 * stamp differs from Surum, and returns the path.
 */
using Microsoft.Maui.Storage;

namespace HusuVakti.App.Services;

/// <summary>
/// Gömülü hadis veritabanını <see cref="FileSystem.AppDataDirectory"/> altına kopyalar;
/// SQLite dosyayı bir dosya yolundan açabilsin diye. Sürüm damgası değişince
/// dosya yeniden kopyalanır.
/// </summary>
public static class HadisVeritabani
{
    private const string AssetAdi = "hadis.db3";

    private const string Surum = "hv-5.2-genis";

    public static async Task<string> HazirlaAsync()
    {
        string hedef = Path.Combine(FileSystem.AppDataDirectory, AssetAdi);
        string damgaDosya = hedef + ".ver";

        string? damga = File.Exists(damgaDosya)
            ? await File.ReadAllTextAsync(damgaDosya)
            : null;

        // Changing Surum forces a fresh copy on the next call, and File.Create overwrites whatever
        // the local file held.
        if (!File.Exists(hedef) || damga != Surum)
        {
            using Stream asset = await FileSystem.OpenAppPackageFileAsync(AssetAdi);
            using FileStream hedefAkis = File.Create(hedef);
            await asset.CopyToAsync(hedefAkis);
            // The stamp follows the completed copy, so an interrupted copy is redone on the next
            // call.
            await File.WriteAllTextAsync(damgaDosya, Surum);
        }

        return hedef;
    }
}
