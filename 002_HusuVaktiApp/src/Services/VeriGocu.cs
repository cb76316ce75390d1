/*
 * Runs once per installation at startup to bring data and preferences over from an older
 * installation folder under the local application data directory. Calistir wraps Yurut so that any
 * failure is only logged. Yurut returns at once when the marker file exists. Otherwise it copies
 * the old Data folder into the app data directory through KlasorGocu, imports preferences.dat
 * through TercihGocu with a writer backed by MAUI Preferences, logs a count summary and writes the
 * marker. The early exits for no old installation and for source equal to target also write the
 * marker.
 */
using HusuVakti.Core.Gocler;

namespace HusuVakti.App.Services;

/// <summary>
/// Yayıncı adı değiştiğinde paket kimliği de değişti ve verilerin durduğu
/// dizin farklılaştı. Bu sınıf ilk açılışta eski dizini bulup verileri ve
/// tercihleri yeni yere taşır.
/// </summary>
public static class VeriGocu
{
    /// <summary>Göçün taşıdığı son yayıncı adı.</summary>
    private const string EskiYayinci = "Lorlenex";

    /// <summary>Göçün taşıdığı son paket adı.</summary>
    private const string EskiPaketAdi = "Lorlenex.HusuVakti.Mihrab";

    /// <summary>
    /// Varlığı göçün tamamlandığını gösterir; sonraki açılışlarda göç yeniden
    /// denenmez.
    /// </summary>
    private const string IsaretDosyasi = ".goc-tamamlandi";

    /// <summary>
    /// Kopyalanmayacak alt dizinler.
    /// </summary>
    private static readonly string[] AtlanacakKlasorler = ["gunluk"];

    /// <summary>
    /// Göç hatası uygulamayı durdurmaz; günlüğe yazılır.
    /// </summary>
    public static void Calistir()
    {
        // Any exception is caught, so a failed migration never stops startup. Yurut writes the
        // marker only at its end, so a throw before that leaves no marker and the migration runs
        // again next launch.
        try
        {
            Yurut();
        }
        catch (Exception ex)
        {
            Gunluk.Hata("veri-gocu", ex, "Göç başarısız — uygulama varsayılan verilerle açılıyor");
        }
    }

    private static void Yurut()
    {
        // Adapts warnings to the Action<string> shape that KlasorGocu and TercihGocu take, always
        // under the veri-gocu category.
        void Uyar(string mesaj)
        {
            Gunluk.Uyari("veri-gocu", mesaj);
        }

        string hedef = FileSystem.AppDataDirectory;
        string isaretYolu = Path.Combine(hedef, IsaretDosyasi);
        if (File.Exists(isaretYolu))
        {
            return;
        }

        string kaynakKok = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            EskiYayinci, EskiPaketAdi);
        string kaynak = Path.Combine(kaynakKok, "Data");

        if (!Directory.Exists(kaynakKok))
        {
            Isaretle(isaretYolu, "eski kurulum bulunamadı — göç gerekmiyor");
            return;
        }

        // Paketsiz kurulumda kaynak ve hedef aynı dizin olabilir.
        if (KlasorGocu.AyniKlasor(kaynak, hedef))
        {
            Isaretle(isaretYolu, "kaynak ve hedef aynı (paketsiz kurulum) — göç gerekmiyor");
            return;
        }

        // Files are copied before preferences are imported, and the gunluk folder is skipped. The
        // result's copied, already-present and failed counts feed the summary.
        KlasorGocSonuc klasor = KlasorGocu.Kopyala(kaynak, hedef, AtlanacakKlasorler, Uyar);

        string eskiTercihler = Path.Combine(kaynakKok, "Settings", "preferences.dat");
        TercihGocSonuc tercih = TercihleriAktar(eskiTercihler, Uyar);

        string ozet =
            $"{klasor.Kopyalanan} dosya kopyalandı ({klasor.Atlanan} zaten vardı, {klasor.Basarisiz} başarısız); " +
            $"{tercih.Aktarilan} tercih aktarıldı " +
            $"({tercih.Atlanan} zaten vardı, {tercih.Cozulemeyen} çözülemedi)";
        Gunluk.Bilgi("veri-gocu", $"Eski kurulumdan göç tamam: {ozet}");
        // The marker is written even when some files or preferences failed, so partial results are
        // not retried.
        Isaretle(isaretYolu, ozet);
    }

    private static TercihGocSonuc TercihleriAktar(string dosya, Action<string> uyar)
    {
        string eski;
        try
        {
            // A missing preferences.dat is not an error: the default result is returned and no
            // preference is written.
            if (!File.Exists(dosya))
            {
                return default;
            }

            eski = File.ReadAllText(dosya);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            uyar($"preferences.dat okunamadı ({ex.GetType().Name}) — tercihler varsayılana düşecek");
            return default;
        }

        return TercihGocu.Aktar(eski, new MauiTercihYazici(), uyar);
    }

    private static void Isaretle(string isaretYolu, string ozet)
    {
        try
        {
            // On a fresh install the app data directory may not exist yet, so it is created first.
            // A failed write only warns, which means the migration runs again next launch.
            Directory.CreateDirectory(Path.GetDirectoryName(isaretYolu)!);
            File.WriteAllText(isaretYolu, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} — {ozet}{Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Gunluk.Uyari("veri-gocu", $"İşaret dosyası yazılamadı — {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Adapter from ITercihYazici to Preferences.Default. VarMi lets the importer see keys that are
    /// already set, and each typed Yaz overload stores its value under that type.
    /// </summary>
    private sealed class MauiTercihYazici : ITercihYazici
    {
        public bool VarMi(string anahtar) => Preferences.Default.ContainsKey(anahtar);

        public void Yaz(string anahtar, string deger)
        {
            Preferences.Default.Set(anahtar, deger);
        }

        public void Yaz(string anahtar, int deger)
        {
            Preferences.Default.Set(anahtar, deger);
        }

        public void Yaz(string anahtar, double deger)
        {
            Preferences.Default.Set(anahtar, deger);
        }

        public void Yaz(string anahtar, bool deger)
        {
            Preferences.Default.Set(anahtar, deger);
        }
    }
}
