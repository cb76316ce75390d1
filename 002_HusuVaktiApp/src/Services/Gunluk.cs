/*
 * Appends timestamped lines to one file per local day inside the app data folder's "gunluk"
 * directory. The folder is set up on first use, and at the same time files not written for seven
 * days are deleted. Every failure in setup, cleanup or writing is swallowed, so logging never
 * throws to callers.
 */
using System.Text;
using Microsoft.Maui.Storage;

namespace HusuVakti.App.Services;

/// <summary>
/// Teşhis günlüğü: uygulama veri klasöründeki "gunluk" alt klasörüne günlük
/// dosyalar yazar; 7 günden eski dosyalar silinir.
/// </summary>
public static class Gunluk
{
    private const int SaklananGunSayisi = 7;

    private static string? _klasor;
    private static bool _kurulumDenendi;
    private static readonly Lock Kilit = new();

    private static string? Klasor
    {
        get
        {
            // Setup runs once per process, under the lock so a second thread waits for it; after a
            // failed setup _klasor stays null and every later write is silently skipped.
            lock (Kilit)
            {
                if (_kurulumDenendi)
                {
                    return _klasor;
                }

                _kurulumDenendi = true;
                try
                {
                    string klasor = Path.Combine(FileSystem.AppDataDirectory, "gunluk");
                    Directory.CreateDirectory(klasor);
                    _klasor = klasor;
                    EskileriTemizle(klasor);
                }
                catch
                {
                    // Günlük kurulamazsa uygulama çökmemeli; günlük yazılmaz.
                    _klasor = null;
                }

                return _klasor;
            }
        }
    }

    public static void Bilgi(string kategori, string mesaj) => Yaz("BILGI", kategori, mesaj);

    public static void Uyari(string kategori, string mesaj) => Yaz("UYARI", kategori, mesaj);

    public static void Hata(string kategori, Exception? ex, string? ekBilgi = null)
    {
        var ayrinti = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(ekBilgi))
        {
            ayrinti.Append(ekBilgi).Append(" — ");
        }

        // En fazla 5 seviye iç istisna yazılır.
        Exception? istisna = ex;
        // Writes the outer exception plus up to four inner ones, each as "Type: message". A null
        // ex leaves only ekBilgi, followed by the separator.
        for (int i = 0; istisna is not null && i < 5; istisna = istisna.InnerException, i++)
        {
            if (i > 0)
            {
                ayrinti.AppendLine().Append("  ↳ iç istisna: ");
            }

            ayrinti.Append(istisna.GetType().FullName).Append(": ").Append(istisna.Message);
            if (istisna.HResult != 0)
            {
                // HResult is printed as eight hex digits, with negative values in two's
                // complement.
                ayrinti.Append(" [HRESULT 0x").Append(istisna.HResult.ToString("X8")).Append(']');
            }
        }

        // Yalnızca dış istisnanın yığın izi eklenir.
        if (ex?.StackTrace is { Length: > 0 } iz)
        {
            ayrinti.AppendLine().Append(iz);
        }

        Yaz("HATA", kategori, ayrinti.ToString());
    }

    /// <summary>Günlük klasörünün yolu; kurulamadıysa null.</summary>
    public static string? KlasorYolu => Klasor;

    private static void Yaz(string seviye, string kategori, string mesaj)
    {
        try
        {
            string? klasor = Klasor;
            if (klasor is null)
            {
                return;
            }

            // Both the file name and the timestamp use local time, so lines written after midnight
            // go into the next day's file.
            string dosya = Path.Combine(klasor, $"husuvakti-{DateTime.Now:yyyy-MM-dd}.log");
            string satir = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{seviye}] {kategori}: {mesaj}{Environment.NewLine}";

            // Eşzamanlı yazımlar satırları karıştırmasın.
            lock (Kilit)
            {
                File.AppendAllText(dosya, satir, Encoding.UTF8);
            }
        }
        catch
        {
            // Günlük yazılamazsa sessizce geçilir.
        }
    }

    private static void EskileriTemizle(string klasor)
    {
        try
        {
            // Age is judged by the last write time, so a file last appended to more than seven
            // days ago is deleted. This runs only during setup, once per process.
            DateTime sinir = DateTime.Now.AddDays(-SaklananGunSayisi);
            foreach (string yol in Directory.EnumerateFiles(klasor, "husuvakti-*.log"))
            {
                if (File.GetLastWriteTime(yol) < sinir)
                {
                    File.Delete(yol);
                }
            }
        }
        catch
        {
            // Temizlik başarısız olursa sessizce geçilir.
        }
    }
}
