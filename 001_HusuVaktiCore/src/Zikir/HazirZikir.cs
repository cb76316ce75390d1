/*
 * The prepared-dhikr catalogue: the definitions read from the embedded JSON, and the resolved
 * dhikr with its display name cut from a dua record.
 */
namespace HusuVakti.Core.Zikir;

/// <summary>Çözümlenmiş hazır zikir.</summary>
public sealed record HazirZikir(string Anahtar, string Ad, int DuaId, int Hedef, HazirAyet? Ayet);

/// <summary>Hazır zikrin bağlı olduğu âyet.</summary>
public sealed record HazirAyet(int Sure, int Ayet);

/// <summary>Katalogdaki hazır zikir tanımı.</summary>
public sealed class HazirZikirTanimi
{
    public string Anahtar { get; init; } = "";
    public HazirZikirAdKaynagi Ad { get; init; } = null!;
    public int DuaId { get; init; }
    public int Hedef { get; init; }
    public HazirAyet? Ayet { get; init; }
    /// <summary>The cut is shorter than the text, so the name gets the shortening mark.</summary>
    public bool Kisaltildi { get; init; }
}

/// <summary>
/// Where a name is read: the field Alan ("Turkce" or "Arapca") of dua record Kayit, cut from
/// character Bas for Uzunluk characters (to the end when Uzunluk is absent).
/// </summary>
public sealed class HazirZikirAdKaynagi
{
    public int Kayit { get; init; }
    public string Alan { get; init; } = "";
    public int Bas { get; init; }
    public int? Uzunluk { get; init; }

    /// <summary>The cut text; null when the text is missing or shorter than the cut.</summary>
    public string? Kes(string? tam)
    {
        if (tam is null || Bas < 0 || Bas > tam.Length) return null;
        if (Uzunluk is not { } n) return tam[Bas..];
        return n >= 0 && Bas + n <= tam.Length ? tam.Substring(Bas, n) : null;
    }
}

/// <summary>Katalogdaki hazır tesbihat tanımı.</summary>
public sealed class HazirTesbihatTanimi
{
    public string Anahtar { get; init; } = "";
    public IReadOnlyList<HazirTesbihatAdimTanimi> Adimlar { get; init; } = [];
}

/// <summary>Tesbihat tanımının bir adımı: zikir anahtarı ve hedefi.</summary>
public sealed class HazirTesbihatAdimTanimi
{
    public string Zikir { get; init; } = "";
    public int Hedef { get; init; }
}
