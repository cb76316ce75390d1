/*
 * One hadith or dua record as stored in hadis.db3 and dua.db3 (table Hadis), with the short form
 * that lists and cards show, and the search over translation and source.
 */
using HusuVakti.Core.Text;
using SQLite;

namespace HusuVakti.Core.Hadisler;

/// <summary>Hadis (ya da dua) kaydı.</summary>
[Table("Hadis")]
public sealed class Hadis
{
    public const int OzetUzunlugu = 140;

    [PrimaryKey]
    public int Id { get; set; }
    /// <summary>Display order, shown as the list badge.</summary>
    public int Sira { get; set; }
    public string Arapca { get; set; } = "";
    public string Turkce { get; set; } = "";
    /// <summary>Grade, or for a dua its short reference.</summary>
    public string Sihhat { get; set; } = "";
    public string? Kaynak { get; set; }
    /// <summary>Commentary; empty when there is none.</summary>
    public string Serh { get; set; } = "";

    public bool SerhVar => !string.IsNullOrWhiteSpace(Serh);

    /// <summary>The translation, cut at a word before OzetUzunlugu characters and marked with "…".</summary>
    public string Ozet
    {
        get
        {
            var metin = Turkce.Trim();
            if (metin.Length <= OzetUzunlugu) return metin;
            var kesim = metin.LastIndexOf(' ', OzetUzunlugu);
            return metin[..(kesim > 0 ? kesim : OzetUzunlugu)].TrimEnd() + "…";
        }
    }
}

public static class HadisArama
{
    /// <summary>
    /// Records whose translation or source holds the folded query; a blank query returns the list
    /// itself.
    /// </summary>
    public static IReadOnlyList<Hadis> Ara(IReadOnlyList<Hadis> hadisler, string? sorgu)
    {
        ArgumentNullException.ThrowIfNull(hadisler);
        var q = (sorgu ?? "").Trim();
        if (q.Length == 0) return hadisler;
        var katlanmis = TurkishFold.Fold(q);
        return hadisler
            .Where(h => TurkishFold.Fold(h.Turkce).Contains(katlanmis, StringComparison.Ordinal)
                     || TurkishFold.Fold(h.Kaynak ?? "").Contains(katlanmis, StringComparison.Ordinal))
            .ToList();
    }
}
