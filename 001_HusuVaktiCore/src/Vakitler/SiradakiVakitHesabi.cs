/*
 * Turns a stored prayer-time record into display values: the next prayer's name (suffixed "
 * (yarın)" when it is tomorrow's İmsak), its HH:mm time, the remaining-time text, the location
 * name, the countdown level and one row per prayer. Hesapla first resolves the zone and the
 * location's current day. GununVakitleri then picks stored or locally computed times.
 * VakitDurumHesaplayici decides the next prayer before everything is formatted.
 */
using System.Globalization;
using HusuVakti.Core.Models;

namespace HusuVakti.Core.Vakitler;

/// <summary>
/// Vakit kaydından, konumun saat dilimine göre sıradaki vakti, kalan süreyi ve günün vakit
/// satırlarını hesaplar. Sonraki vakit bugün bitmişse ertesi günün İmsak'ı kullanılır.
/// IO içermez.
/// </summary>
public static class SiradakiVakitHesabi
{
    /// <param name="kayit">Aktif konum için vakit kaydı.</param>
    /// <param name="utcAn">Şu anki UTC zamanı.</param>
    public static SiradakiVakitSonucu Hesapla(VakitKaydi kayit, DateTimeOffset utcAn)
    {
        ArgumentNullException.ThrowIfNull(kayit);

        var dilim = DilimBul(kayit.Timezone);
        // The day is taken in the location's zone, not UTC, so 23:30 UTC is already the next day
        // at a UTC+3 location.
        var konumdakiGun = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(utcAn, dilim).DateTime);
        var (bugun, ertesiGunImsak) = GununVakitleri(kayit, konumdakiGun, dilim);
        var sonuc = VakitDurumHesaplayici.Hesapla(bugun, ertesiGunImsak, dilim, utcAn);

        var ad = VakitMetinleri.TurkceAd(sonuc.SiradakiTur)
            + (sonuc.SiradakiErtesiGununImsagi ? " (yarın)" : "");
        // SiradakiAn is converted back into the location's zone so the shown time is local
        // wall-clock time.
        var zaman = Bicim(TimeZoneInfo.ConvertTime(sonuc.SiradakiAn, dilim));
        var kalan = VakitMetinleri.KalanSureMetni(sonuc.KalanSure);

        // Sıradaki vakit ertesi günün İmsak'ı ise bugünün satırlarından hiçbiri vurgulanmaz.
        var satirlar = Enum.GetValues<VakitTuru>()
            .Select(t => new VakitSatiri(
                VakitMetinleri.TurkceAd(t),
                Bicim(bugun.Saat(t)),
                !sonuc.SiradakiErtesiGununImsagi && t == sonuc.SiradakiTur))
            .ToList();

        // A null KonumAd becomes an empty string.
        return new SiradakiVakitSonucu(ad, zaman, kalan, kayit.KonumAd ?? "", sonuc.Seviye, satirlar);
    }

    /// <remarks>
    /// Saat dilimi kimliği platformca reddedilebilir; o durumda cihaz saat dilimine düşülür.
    /// </remarks>
    private static TimeZoneInfo DilimBul(string timezone)
    {
        // Only these three lookup failures fall back to the device zone; any other exception
        // reaches the caller.
        try { return TimeZoneInfo.FindSystemTimeZoneById(timezone ?? ""); }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException or ArgumentException)
        {
            return TimeZoneInfo.Local;
        }
    }

    /// <summary>
    /// Kayıt konumdaki güne ait değilse ve koordinatlar biliniyorsa bugünün vakitleri ile ertesi
    /// günün İmsak'ı yerel olarak hesaplanır; aksi halde ya da hesap başarısız olursa kayıttaki
    /// değerler kullanılır.
    /// </summary>
    private static (GunlukVakitler Bugun, TimeOnly ErtesiGunImsak) GununVakitleri(
        VakitKaydi kayit, DateOnly konumdakiGun, TimeZoneInfo dilim)
    {
        var bugun = new GunlukVakitler(konumdakiGun, kayit.Imsak, kayit.Gunes, kayit.Ogle, kayit.Ikindi, kayit.Aksam, kayit.Yatsi);

        // Stored values are used unchanged when the record already belongs to the location's day,
        // or when either coordinate is missing.
        if (kayit.Gun == konumdakiGun || kayit.Lat is not { } lat || kayit.Lon is not { } lon)
            return (bugun, kayit.ErtesiImsak);

        try
        {
            var hesaplanan = YerelVakitHesaplayici.Hesapla(konumdakiGun, lat, lon, dilim);
            // Tomorrow's İmsak is computed for the following day, because the record's ErtesiImsak
            // belongs to the record's own day.
            var yarin = YerelVakitHesaplayici.Hesapla(konumdakiGun.AddDays(1), lat, lon, dilim);
            return (hesaplanan, yarin.Imsak);
        }
        catch (Exception ex) when (ex is VakitHesaplanamadiException or ArgumentOutOfRangeException)
        {
            // On failure the stored times are used, even though they belong to another day.
            return (bugun, kayit.ErtesiImsak);
        }
    }

    /// <summary>
    /// InvariantCulture keeps two-digit 24-hour output regardless of device culture.
    /// </summary>
    private static string Bicim(DateTimeOffset an) => an.ToString("HH:mm", CultureInfo.InvariantCulture);
    private static string Bicim(TimeOnly saat) => saat.ToString("HH:mm", CultureInfo.InvariantCulture);
}
