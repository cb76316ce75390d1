/*
 * SQLite-net mapped classes for the chapter, verse, page and translation tables, plus two plain
 * value types for a page range and a verse display summary.
 */
using SQLite;

namespace HusuVakti.Core.Kuran;

/// <summary>
/// Kur'an veritabanının sure, ayet, sayfa ve meal tabloları.
/// </summary>
[Table("Sure")]
public sealed class Sure
{
    [PrimaryKey] public int No { get; set; }
    public string TurkceAd { get; set; } = "";
    public string ArapcaAd { get; set; } = "";
    public string Transliterasyon { get; set; } = "";
    public int AyetSayisi { get; set; }
    public string InisYeri { get; set; } = "";
}

[Table("Ayet")]
public sealed class Ayet
{
    /// <summary>
    /// Verses use an auto-increment surrogate key; SureNo is indexed but AyetNo is not, so lookups
    /// narrow by chapter first.
    /// </summary>
    [PrimaryKey, AutoIncrement] public int Id { get; set; }
    [Indexed] public int SureNo { get; set; }
    public int AyetNo { get; set; }
    public string Arapca { get; set; } = "";
    /// <summary>
    /// Okunus is nullable, unlike the Arabic text, so a verse may have no transliteration.
    /// </summary>
    public string? Okunus { get; set; }
    public int SayfaNo { get; set; }
}

[Table("Sayfa")]
public sealed class Sayfa
{
    /// <summary>
    /// The page number is the key, so each page holds exactly one chapter/verse pair.
    /// </summary>
    [PrimaryKey] public int No { get; set; }
    public int SureNo { get; set; }
    public int AyetNo { get; set; }
}

/// <summary>
/// İlk ve son sayfa numarasından oluşan bir sayfa aralığı.
/// </summary>
public readonly record struct SayfaAraligi(int IlkSayfa, int SonSayfa);

[Table("Meal")]
public sealed class MealKaydi
{
    [PrimaryKey, AutoIncrement] public int Id { get; set; }
    /// <summary>
    /// Translations link to verses only by chapter and verse numbers, and Kaynak lets several rows
    /// share the same verse.
    /// </summary>
    [Indexed] public int SureNo { get; set; }
    public int AyetNo { get; set; }
    public string Kaynak { get; set; } = "";
    public string Metin { get; set; } = "";
}

/// <summary>Tek bir ayetin gösterim özeti.</summary>
public sealed record AyetGorunumu(int SureNo, int AyetNo, string Arapca, string? Okunus, string Meal);
