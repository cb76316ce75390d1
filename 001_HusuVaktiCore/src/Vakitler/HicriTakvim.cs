/*
 * Converts a Gregorian date to an Umm al-Qura Hijri date using the .NET UmAlQuraCalendar. Month
 * names come from the app's own table rather than from culture data, and dates the calendar cannot
 * handle give null.
 */
using System.Globalization;

namespace HusuVakti.Core.Vakitler;

/// <summary>
/// Hicri tarih (Umm al-Qura). Ay adları uygulamanın sabitidir; .NET kültürlerindeki
/// adlar kullanılmaz.
/// </summary>
public sealed record HicriTarih(int Gun, int AyNo, string AyAdi, int Yil)
{
    /// <summary>"18 Şaban 1447" biçiminde görünüm metni.</summary>
    public string Metin => $"{Gun} {AyAdi} {Yil}";
}

public static class HicriTakvim
{
    private static readonly UmAlQuraCalendar Takvim = new();

    /// <summary>Ay adları (1-12, Umm al-Qura).</summary>
    public static readonly IReadOnlyList<string> AyAdlari =
    [
        "Muharrem", "Safer", "Rebiülevvel", "Rebiülahir",
        "Cemaziyelevvel", "Cemaziyelahir", "Recep", "Şaban",
        "Ramazan", "Şevval", "Zilkade", "Zilhicce",
    ];

    /// <summary>Umm al-Qura takviminin desteklediği aralık dışındaki tarihler için null.</summary>
    public static HicriTarih? Cevir(DateOnly tarih)
    {
        // Uses midnight of the date, so the range check compares whole days.
        var gun = tarih.ToDateTime(TimeOnly.MinValue);
        if (gun < Takvim.MinSupportedDateTime || gun > Takvim.MaxSupportedDateTime)
            return null;
        var ayNo = Takvim.GetMonth(gun);
        // GetMonth returns 1 to 12, which is mapped to the zero-based index ayNo - 1.
        return new HicriTarih(Takvim.GetDayOfMonth(gun), ayNo, AyAdlari[ayNo - 1], Takvim.GetYear(gun));
    }
}
