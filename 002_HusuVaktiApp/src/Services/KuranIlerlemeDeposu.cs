/*
 * Keeps Quran bookmarks and completed parts as two Preferences strings. Bookmarks are stored as
 * "sure:ayet" pairs joined by ';' and parts as a comma list. Every operation parses the whole
 * string, changes the list and writes it all back, so nothing is held in memory between calls.
 */
using HusuVakti.Core.Kuran;

namespace HusuVakti.App.Services;

/// <summary>
/// Kuran yer imlerini ve hatimde okunan cüzleri Preferences'ta saklar.
/// </summary>
public sealed class KuranIlerlemeDeposu
{
    private const string YerImleriKey = "kuran.yerimleri";
    private const string OkunanCuzKey = "kuran.hatim.okunan";

    public List<(int Sure, int Ayet)> YerImleri()
    {
        string ham = Preferences.Get(YerImleriKey, "");
        var cikti = new List<(int, int)>();
        // Entries that lack exactly one ':' or that fail to parse as integers are skipped
        // silently; for example "2:255;x;3" yields only (2, 255).
        foreach (string parca in ham.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] yari = parca.Split(':');
            if (yari.Length == 2 && int.TryParse(yari[0], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int sure)
                && int.TryParse(yari[1], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int ayet))
            {
                cikti.Add((sure, ayet));
            }
        }
        return cikti;
    }

    /// <summary>Ayetin yer imlerinde olup olmadığını döndürür.</summary>
    public bool YerImiVar(int sure, int ayet) => YerImleri().Contains((sure, ayet));

    /// <summary>
    /// Toggles a bookmark and returns true if it was added; with "2:255" stored, calling (2, 255)
    /// removes it and returns false.
    /// </summary>
    public bool YerImiDegistir(int sure, int ayet)
    {
        var liste = YerImleri();
        bool eklendi;
        // Remove drops only the first match, so if the stored string holds duplicates, one copy
        // survives the toggle.
        if (liste.Remove((sure, ayet))) { eklendi = false; }
        else { liste.Add((sure, ayet)); eklendi = true; }
        YerImleriYaz(liste);
        return eklendi;
    }

    /// <summary>
    /// Writes back only when something was actually removed.
    /// </summary>
    public void YerImiKaldir(int sure, int ayet)
    {
        var liste = YerImleri();
        if (liste.Remove((sure, ayet)))
        {
            YerImleriYaz(liste);
        }
    }

    private static void YerImleriYaz(IEnumerable<(int, int)> liste)
    {
        // Bookmarks are written in list order, and a newly toggled bookmark is appended at the
        // end.
        Preferences.Set(YerImleriKey, string.Join(';', liste.Select(x => $"{x.Item1}:{x.Item2}")));
    }

    public HashSet<int> OkunanCuzler()
    {
        string ham = Preferences.Get(OkunanCuzKey, "");
        var cikti = new HashSet<int>();
        foreach (string parca in ham.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // Part numbers outside 1..30 are dropped on read, so they disappear at the next write.
            if (int.TryParse(parca, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int no) && no is >= 1 and <= CuzHesaplayici.CuzSayisi)
            {
                cikti.Add(no);
            }
        }
        return cikti;
    }

    public bool CuzDegistir(int cuzNo)
    {
        var okunan = OkunanCuzler();
        bool okundu;
        if (okunan.Remove(cuzNo)) { okundu = false; }
        else { okunan.Add(cuzNo); okundu = true; }
        // Saved in ascending order; with {1, 3} stored, calling CuzDegistir(2) writes "1,2,3" and
        // returns true.
        Preferences.Set(OkunanCuzKey, string.Join(',', okunan.OrderBy(x => x)));
        return okundu;
    }

    public void HatimSifirla()
    {
        // Clears only the completed parts; bookmarks are kept.
        Preferences.Remove(OkunanCuzKey);
    }
}
