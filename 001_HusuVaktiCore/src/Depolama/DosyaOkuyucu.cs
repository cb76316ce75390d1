/*
 * Reads a whole file as text for the storage code.
 */
namespace HusuVakti.Core.Depolama;

/// <summary>Dosya okuma yardımcıları. Dosya başka bir tarafça kısa süreliğine kilitliyken
/// okuma birkaç kez kısa aralıklarla yeniden denenir; dosya ya da klasör yoksa hemen fırlatılır.</summary>
internal static class DosyaOkuyucu
{
    private const int DenemeSayisi = 3;
    private const int BeklemeMs = 100;

    public static string MetniOku(string yol)
    {
        // Tries at most three times, 100 ms apart. The third failure, and any exception that is
        // not an IOException, propagates to the caller.
        for (var deneme = 1; ; deneme++)
        {
            try
            {
                return File.ReadAllText(yol);
            }
            catch (IOException ex) when (deneme < DenemeSayisi
                && ex is not (FileNotFoundException or DirectoryNotFoundException))
            {
                Thread.Sleep(BeklemeMs);
            }
        }
    }
}
