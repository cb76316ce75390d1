/*
 * Holds the saved collection as plain mutable properties that HazirZikirIslemleri reads and
 * appends to directly.
 */
using System.Collections.Generic;

namespace HusuVakti.Core.Zikir;

/// <summary>
/// Zikir deposunun verisi — zikirler, tesbihatlar, ilerlemeler, sayaçlar ve geçmiş.
/// </summary>
public sealed class ZikirDeposuVerisi
{
    /// <summary>Şema sürümü.</summary>
    public int SemaSurumu { get; set; } = 2;

    /// <summary>
    /// Catalog additions append here; an entry's HazirAnahtar is how HazirZikirIslemleri recognizes
    /// a recitation as already added.
    /// </summary>
    public List<Zikir> Zikirler { get; set; } = new();

    /// <summary>
    /// Sequence steps refer to entries in Zikirler by Id, not by holding the Zikir object.
    /// </summary>
    public List<Tesbihat> Tesbihatlar { get; set; } = new();

    /// <summary>Tesbihatlardaki ilerleme durumları.</summary>
    public Dictionary<string, TesbihatIlerlemesi> TesbihatIlerlemeleri { get; set; } = new();

    /// <summary>Sayaç durumları.</summary>
    public Dictionary<string, ZikirSayacDurumu> Sayaclar { get; set; } = new();

    /// <summary>Etkin zikrin kimliği.</summary>
    public string? AktifZikirId { get; set; }

    /// <summary>Geçmiş kayıtları.</summary>
    public Dictionary<string, Dictionary<string, long>> Gecmis { get; set; } = new();
}

/// <summary>
/// Bir zikrin sayaç durumu.
/// </summary>
public sealed class ZikirSayacDurumu
{
    /// <summary>Sayım.</summary>
    public int Sayim { get; set; }

    /// <summary>Tur sayısı.</summary>
    public int Tur { get; set; }

    /// <summary>Hedefe ulaşınca sayaç dursun mu?</summary>
    public bool HedefteDur { get; set; }
}
