/*
 * Converts Hijri dates to Gregorian with the Umm al-Qura calendar and parses official Hijri date
 * text into day, month number and year. ResmiMetniAyristir only splits the text and looks up the
 * month name. Its numbers can then go to MiladiyeCevir, which checks the ranges and the round
 * trip.
 */
using System.Globalization;
using HusuVakti.Core.Vakitler;

namespace HusuVakti.Core.DiniGunler;

/// <summary>Umm al-Qura tablosu hicri→miladi çeviricisi (.NET <see cref="UmAlQuraCalendar"/>).
/// Saf hesap, fırlatmaz.</summary>
public static class HicriCevirici
{
    private static readonly UmAlQuraCalendar Takvim = new();

    /// <summary>Hicri gün → miladi takvimdeki karşılığı; geçersiz girişte ya da tablo sınırı dışında
    /// null. Doğruluk denetimi: gidiş-dönüş — <see cref="HicriTakvim.Cevir"/> o gün için AYNI
    /// hicri tarihi dönmüyorsa null.</summary>
    public static DateOnly? MiladiyeCevir(int yil, int ay, int gun)
    {
        // Cheap range check before the calendar. A day 30 in a 29-day month gets past here and is
        // rejected by the calendar's exception or by the round trip.
        if (ay is < 1 or > 12 || gun is < 1 or > 30)
        {
            return null;
        }
        try
        {
            var miladi = DateOnly.FromDateTime(Takvim.ToDateTime(yil, ay, gun, 0, 0, 0, 0));
            var geri = HicriTakvim.Cevir(miladi);
            // All three parts must match, and a null from HicriTakvim.Cevir also yields null.
            return geri is not null && geri.Yil == yil && geri.AyNo == ay && geri.Gun == gun
                ? miladi
                : null;
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>Umm al-Qura takviminin desteklediği hicri yıl aralığı, iki uçtan birer yıl
    /// kırpılmış hâliyle.</summary>
    public static (int Bas, int Son) YilAraligi =>
        (Takvim.GetYear(Takvim.MinSupportedDateTime) + 1, Takvim.GetYear(Takvim.MaxSupportedDateTime) - 1);

    /// <summary>Resmî hicri tarih metni: "28 ŞABAN 1447" ya da "1 R.EVVEL 1447" — gün + ayın
    /// resmî adı + hicri yıl. null = ayrıştırılamadı. Saf; ağ yok.</summary>
    public static (int Gun, int AyNo, int Yil)? ResmiMetniAyristir(string? metin)
    {
        // RemoveEmptyEntries lets repeated spaces through, so "28  ŞABAN 1447" still gives three
        // parts. The month is matched ordinally, so a lower-case "şaban" fails. Example: "1
        // R.EVVEL 1447" gives (1, 3, 1447); the day is not range-checked here.
        var parcalar = metin?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parcalar is not { Length: 3 }
            || !int.TryParse(parcalar[0], out var gun)
            || !int.TryParse(parcalar[2], out var yil)
            || !ResmiAylar.TryGetValue(parcalar[1], out var ayNo))
        {
            return null;
        }
        return (gun, ayNo, yil);
    }

    /// <summary>Resmî hicri ay adı → ay no (1-12). "R.VVEL" aynı ayın eş yazımı.</summary>
    private static readonly Dictionary<string, int> ResmiAylar = new(StringComparer.Ordinal)
    {
        ["MUHARREM"] = 1,
        ["SAFER"] = 2,
        ["R.EVVEL"] = 3,
        ["R.VVEL"] = 3,
        ["R.AHİR"] = 4,
        ["C.EVVEL"] = 5,
        ["C.AHİR"] = 6,
        ["RECEB"] = 7,
        ["ŞABAN"] = 8,
        ["RAMAZAN"] = 9,
        ["ŞEVVAL"] = 10,
        ["ZİLKADE"] = 11,
        ["ZİLHİCCE"] = 12,
    };
}
