/*
 * Copies an old installation's data folder into the new one. Files already present in the target
 * are kept (counted as skipped), the named top-level folders are not copied, and a file that can't
 * be copied is reported through the warning callback and counted as failed.
 */
namespace HusuVakti.Core.Gocler;

public readonly record struct KlasorGocSonuc(int Kopyalanan, int Atlanan, int Basarisiz);

public static class KlasorGocu
{
    /// <summary>Do the two paths name the same folder? (case-insensitive on Windows).</summary>
    public static bool AyniKlasor(string a, string b) =>
        string.Equals(Tam(a), Tam(b),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    public static KlasorGocSonuc Kopyala(string kaynak, string hedef, string[] atlanacakKlasorler, Action<string> uyar)
    {
        int kopyalanan = 0, atlanan = 0, basarisiz = 0;
        if (!Directory.Exists(kaynak)) return default;
        foreach (var dosya in Directory.EnumerateFiles(kaynak, "*", SearchOption.AllDirectories))
        {
            var goreli = Path.GetRelativePath(kaynak, dosya);
            var ilk = goreli.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
            if (goreli != ilk && atlanacakKlasorler.Contains(ilk, StringComparer.OrdinalIgnoreCase)) continue;
            var hedefDosya = Path.Combine(hedef, goreli);
            if (File.Exists(hedefDosya)) { atlanan++; continue; }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(hedefDosya)!);
                File.Copy(dosya, hedefDosya);
                kopyalanan++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                basarisiz++;
                uyar($"{goreli} kopyalanamadı ({ex.GetType().Name})");
            }
        }
        return new KlasorGocSonuc(kopyalanan, atlanan, basarisiz);
    }

    private static string Tam(string yol) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(yol));
}
