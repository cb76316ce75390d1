/*
 * Copies the packaged dua.db3 into the writable app data folder when the file is missing or its
 * ".ver" stamp differs from Surum, and returns the copy's path.
 */
using Microsoft.Maui.Storage;

namespace HusuVakti.App.Services;

/// <summary>
/// Gömülü <c>dua.db3</c> dosyasını uygulamanın yazılabilir veri klasörüne kopyalar;
/// sürüm damgası değişince dosya yeniden kopyalanır.
/// </summary>
public static class DuaVeritabani
{
    private const string AssetAdi = "dua.db3";
    private const string Surum = "hv-6.0";

    public static async Task<string> HazirlaAsync()
    {
        string hedef = Path.Combine(FileSystem.AppDataDirectory, AssetAdi);
        string damgaDosya = hedef + ".ver";

        string? damga = File.Exists(damgaDosya)
            ? await File.ReadAllTextAsync(damgaDosya)
            : null;

        // Changing Surum forces a fresh copy on the next call, and File.Create overwrites any
        // changes made to the local file.
        if (!File.Exists(hedef) || damga != Surum)
        {
            using Stream asset = await FileSystem.OpenAppPackageFileAsync(AssetAdi);
            using FileStream akis = File.Create(hedef);
            await asset.CopyToAsync(akis);
            // The stamp is written only after the copy completes, so an interrupted copy leaves an
            // old or missing stamp and is repeated next time.
            await File.WriteAllTextAsync(damgaDosya, Surum);
        }

        return hedef;
    }
}
