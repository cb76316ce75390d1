/*
 * Picks the greeting for a day and decides whether the 09:00 greeting should be shown. TebrikPlani
 * maps the calendar's day names through Tablo to a title and text, falling back to a Friday
 * greeting, and Ufuk lists those greetings over a span of days. TebrikKarari weighs today's
 * greeting against the last shown date, the time and the planned notification's state to choose an
 * action. TebrikKimlik gives each day one of ten notification ids.
 */
using System.Collections.Frozen;

namespace HusuVakti.Core.DiniGunler;

/// <summary>Sabah 09:00'da gösterilen "kutlu günler" kaydı. Bayramların sonraki günleri
/// ("2. Gün" vb) bilinçli olarak tabloda yok — tebrik yalnız bayramın 1. gününde.</summary>
public sealed record Tebrik(DateOnly Gun, string Baslik, string Metin);

/// <summary>Gösterme kararı — saf.</summary>
public static class TebrikKarari
{
    public static TebrikEylemi Karar(
        Tebrik? bugunku, DateOnly bugun, TimeOnly simdi,
        DateOnly? damga, bool bugunPlanlandi, bool? bekleyende) =>
        Karar(bugunku, bugun, simdi, damga, bugunPlanlandi, bekleyende, TebrikPlani.Saat);

    /// <summary>Tebrik saati parametre olarak verilen sürüm.</summary>
    public static TebrikEylemi Karar(
        Tebrik? bugunku, DateOnly bugun, TimeOnly simdi,
        DateOnly? damga, bool bugunPlanlandi, bool? bekleyende, TimeOnly tebrikSaati)
    {
        // Nothing is done without a greeting, when damga shows it was already shown today, or
        // before the greeting time: at 08:59 with tebrikSaati 09:00 the result is Yok.
        if (bugunku is null || damga == bugun || simdi < tebrikSaati)
        {
            return TebrikEylemi.Yok;
        }
        // If nothing was planned for today, or bekleyende is true, the greeting is shown now.
        if (!bugunPlanlandi || bekleyende == true)
        {
            return TebrikEylemi.SimdiGoster;
        }
        // Planned with bekleyende false counts as delivered; bekleyende null leaves the result at
        // Yok.
        return bekleyende is false ? TebrikEylemi.TeslimEdildiSay : TebrikEylemi.Yok;
    }
}

/// <summary>Kutlamalar için ayrı kimlik aralığı (301-310).</summary>
public static class TebrikKimlik
{
    public const int IlkKimlik = 301;
    public const int Adet = 10;

    /// <summary>
    /// DayNumber is never negative, so the id stays in 301-310. Days ten apart share an id, so day
    /// numbers ending in 0 all map to 301.
    /// </summary>
    public static int Kimlik(DateOnly gun) => IlkKimlik + (gun.DayNumber % Adet);

    /// <summary>Aralıktaki tüm kimlikler.</summary>
    public static IReadOnlyList<int> Tumu { get; } = Enumerable.Range(IlkKimlik, Adet).ToArray();
}

public static class TebrikPlani
{
    /// <summary>Verilen günün tebriği; tabloda kaydı yoksa cuma günleri "Cuma" tebriği, diğer
    /// günler null.</summary>
    public static Tebrik? GununTebrigi(DateOnly gun, DiniGunListesi liste)
    {
        // Names are trimmed and must match Tablo exactly and case-sensitively. Names not in Tablo,
        // such as the later bayram days, are skipped.
        var metinler = liste.Gunler
            .Where(g => g.Miladi == gun)
            .Select(g => g.Ad.Trim())
            .Where(Tablo.ContainsKey)
            .Select(ad => Tablo[ad])
            .ToArray();
        // Several matches on one date are joined with " · " in both the title and the text.
        if (metinler.Length > 0)
        {
            return new Tebrik(
                gun,
                string.Join(" · ", metinler.Select(m => m.Baslik)),
                string.Join(" · ", metinler.Select(m => m.Metin)));
        }
        // The Friday greeting is only a fallback, so a listed day that falls on a Friday replaces
        // it.
        return gun.DayOfWeek == DayOfWeek.Friday
            ? new Tebrik(gun, "Cuma", "Cumanız mübarek olsun")
            : null;
    }

    /// <summary>Başlangıçtan itibaren verilen gün sayısı içindeki tebrikler.</summary>
    public static IReadOnlyList<Tebrik> Ufuk(DateOnly baslangic, int gunSayisi, DiniGunListesi liste) =>
        Enumerable.Range(0, Math.Max(0, gunSayisi))
            .Select(i => GununTebrigi(baslangic.AddDays(i), liste))
            .OfType<Tebrik>()
            .ToArray();

    /// <summary>
    /// Default greeting time used by the shorter Karar overload.
    /// </summary>
    public static readonly TimeOnly Saat = new(9, 0);

    /// <summary>Gün adı → (başlık, metin).</summary>
    public static IReadOnlyDictionary<string, (string Baslik, string Metin)> Tablo { get; } =
        new Dictionary<string, (string Baslik, string Metin)>(StringComparer.Ordinal)
        {
            ["ÜÇ AYLARIN BAŞLANGICI"] = ("Üç Ayların Başlangıcı", "Üç aylarınız mübarek olsun"),
            ["REGAİB KANDİLİ"] = ("Regaib Kandili", "Regaib Kandiliniz mübarek olsun"),
            ["MİRAC KANDİLİ"] = ("Miraç Kandili", "Miraç Kandiliniz mübarek olsun"),
            ["BERAT KANDİLİ"] = ("Berat Kandili", "Berat Kandiliniz mübarek olsun"),
            ["RAMAZAN BAŞLANGICI"] = ("Ramazan Başlangıcı", "Hayırlı Ramazanlar"),
            ["KADİR GECESİ"] = ("Kadir Gecesi", "Kadir Geceniz mübarek olsun"),
            ["AREFE"] = ("Arefe", "Arefe gününüz mübarek olsun"),
            ["RAMAZAN BAYRAMI (1. Gün)"] = ("Ramazan Bayramı", "Ramazan Bayramınız mübarek olsun"),
            ["KURBAN BAYRAMI (1. Gün)"] = ("Kurban Bayramı", "Kurban Bayramınız mübarek olsun"),
            ["HİCRİ YILBAŞI"] = ("Hicri Yılbaşı", "Hicri yeni yılınız mübarek olsun"),
            ["AŞURE GÜNÜ"] = ("Aşure Günü", "Aşure gününüz mübarek olsun"),
            ["MEVLİD KANDİLİ"] = ("Mevlid Kandili", "Mevlid Kandiliniz mübarek olsun"),
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>Bilinçli olarak tebrik gösterilmeyen bayram günleri.</summary>
    public static IReadOnlySet<string> Tebriksiz { get; } = new[]
    {
        "RAMAZAN BAYRAMI (2. Gün)", "RAMAZAN BAYRAMI (3. Gün)",
        "KURBAN BAYRAMI (2. Gün)", "KURBAN BAYRAMI (3. Gün)", "KURBAN BAYRAMI (4. Gün)",
    }.ToFrozenSet(StringComparer.Ordinal);
}
