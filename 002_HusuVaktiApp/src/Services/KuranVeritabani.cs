/*
 * Copies the packaged Quran database into app data under a name that includes its version, then
 * deletes files left behind by other versions. The copy goes through a uniquely named temporary
 * file that is renamed only when complete, so a half-written file is never left under the final
 * name.
 */
namespace HusuVakti.App.Services;

/// <summary>
/// Uygulama paketindeki Kuran veritabanını ilk kullanımda uygulama veri klasörüne kopyalar.
/// Veritabanı değiştiğinde Surum sabiti de artırılmalıdır.
/// </summary>
public static class KuranVeritabani
{
    private const string AssetAdi = "kuran.db3";
    /// <summary>
    /// Part of the file name, so a new value makes a fresh copy and the old file is then cleaned
    /// up.
    /// </summary>
    private const string Surum = "hv-4.4-sayfa";

    public static async Task<string> HazirlaAsync()
    {
        string klasor = FileSystem.AppDataDirectory;
        // With the current constant the path ends in "kuran-hv-4.4-sayfa.db3".
        string hedef = Path.Combine(klasor, $"kuran-{Surum}.db3");

        if (!File.Exists(hedef))
        {
            // A unique temporary name keeps overlapping first runs from writing to the same file.
            string gecici = hedef + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (Stream asset = await FileSystem.OpenAppPackageFileAsync(AssetAdi))
                using (FileStream hedefAkis = File.Create(gecici))
                {
                    await asset.CopyToAsync(hedefAkis);
                }

                // Checked again because another run may have finished the move meanwhile; in that
                // case this copy is simply discarded.
                if (!File.Exists(hedef))
                {
                    File.Move(gecici, hedef);
                }
            }
            finally
            {
                // Removes the temporary file if the move did not happen or the copy failed.
                if (File.Exists(gecici))
                {
                    try
                    {
                        File.Delete(gecici);
                    }
                    catch (IOException)
                    {
                        // Geçici dosya silinemezse bırakılır.
                    }
                }
            }
        }

        // Runs on every call, not only after a fresh copy.
        EskileriTemizle(klasor, hedef);
        return hedef;
    }

    /// <summary>
    /// Eski sürümlerden kalan Kuran veritabanı dosyalarını (WAL/SHM artıkları dahil) temizler;
    /// güncel sürümün dosyaları ve geçici dosyalar korunur.
    /// </summary>
    private static void EskileriTemizle(string klasor, string guncel)
    {
        // Legacy names from an unversioned layout are also removed.
        var adaylar = new List<string>
        {
            Path.Combine(klasor, AssetAdi),
            Path.Combine(klasor, "kuran.db3.ver"),
        };
        try
        {
            // The trailing wildcard also matches the -wal and -shm side files of each versioned
            // database.
            adaylar.AddRange(Directory.EnumerateFiles(klasor, "kuran-*.db3*"));
        }
        catch (IOException)
        {
            // Klasör okunamıyorsa sadece temizlik atlanır; uygulama yine de çalışır.
        }

        foreach (string dosya in adaylar)
        {
            // The prefix test keeps the current database together with its -wal and -shm files,
            // and .tmp files are skipped so that a copy still in progress is not deleted.
            if (dosya.StartsWith(guncel, StringComparison.OrdinalIgnoreCase)
                || dosya.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (File.Exists(dosya))
            {
                try
                {
                    File.Delete(dosya);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Kilitli ya da salt-okunur dosya bırakılır.
                }
            }
        }
    }
}
