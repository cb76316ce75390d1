/*
 * Persists one day's prayer times, the following dawn time, time zone, location name, date and
 * coordinates in Preferences so they survive restarts, and mirrors them into a JSON time-record
 * file. Kaydet writes every field, sets the presence flag last, then calls WidgetKaydiniYaz.
 * WidgetKaydiniYaz reads the values back through Oku and passes them, converted by KayitaCevir, to
 * VakitKaydiDosyasi.YazDegistiyse. Oku returns null until the flag is set. Fields that are missing
 * or unparsable fall back to 00:00 for times and to null for the date and coordinates.
 */
using System.Globalization;
using Microsoft.Maui.Storage;
using HusuVakti.Core.Models;
using HusuVakti.Core.Vakitler;

namespace HusuVakti.App.Services;

/// <summary>
/// Bugünün vakitlerini ve bölgesini uygulama kapansa, süreç bitse, cihaz yeniden
/// açılsa da elimizde tutan kalıcı depo (Preferences).
///
/// Değerler yerel saat dilimindedir. Lat/Lon widget'a özel konum bilgisidir.
/// </summary>
public static class KaliciBildirimVerisi
{
    /// <summary>
    /// Presence flag: Oku ignores every other key until this is true, which is why Kaydet sets it
    /// only after all fields are written.
    /// </summary>
    private const string VarKey = "kb.var";
    private const string ImsakKey = "kb.imsak";
    private const string GunesKey = "kb.gunes";
    private const string OgleKey = "kb.ogle";
    private const string IkindiKey = "kb.ikindi";
    private const string AksamKey = "kb.aksam";
    private const string YatsiKey = "kb.yatsi";
    private const string ErtesiImsakKey = "kb.ertesiImsak";
    private const string TimezoneKey = "kb.tz";
    private const string KonumKey = "kb.konum";
    private const string GunKey = "kb.gun";
    private const string LatKey = "kb.lat";
    private const string LonKey = "kb.lon";

    // Vakit kaydı dosyasının yolunu yalnız ilk yazımda günlüğe düşeriz.
    private static bool _widgetYoluGunlugeYazildi;

    /// <summary>Verilen vakitleri, bölgeyi, konum adını ve widget için
    /// koordinatları yazar; ardından vakit kaydı dosyasını (vakit-kaydi.json)
    /// günceller.</summary>
    public static void Kaydet(
        GunlukVakitler bugun,
        TimeOnly ertesiImsak,
        string timezone,
        string konumAd,
        double lat,
        double lon)
    {
        // Each time goes through Bicim, so 05:12:47 is stored as "05:12" and reads back through
        // Coz as 05:12:00; seconds are lost.
        Preferences.Default.Set(ImsakKey, Bicim(bugun.Imsak));
        Preferences.Default.Set(GunesKey, Bicim(bugun.Gunes));
        Preferences.Default.Set(OgleKey, Bicim(bugun.Ogle));
        Preferences.Default.Set(IkindiKey, Bicim(bugun.Ikindi));
        Preferences.Default.Set(AksamKey, Bicim(bugun.Aksam));
        Preferences.Default.Set(YatsiKey, Bicim(bugun.Yatsi));
        Preferences.Default.Set(ErtesiImsakKey, Bicim(ertesiImsak));
        Preferences.Default.Set(TimezoneKey, timezone ?? "");
        Preferences.Default.Set(KonumKey, konumAd ?? "");
        // Uses the same invariant pattern that GunCoz parses, so the round trip does not depend on
        // the device culture.
        Preferences.Default.Set(GunKey, bugun.Tarih.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        Preferences.Default.Set(LatKey, lat);
        Preferences.Default.Set(LonKey, lon);

        // Son adım: artık kayıt tüm alanlarla tutarlı.
        Preferences.Default.Set(VarKey, true);

        // Runs after the flag is set, because the file writer reads the data back through Oku and
        // would get null on a first save otherwise.
        WidgetKaydiniYaz();
    }

    /// <summary>Kalıcı bildirim verisini vakit kaydına çevirir.</summary>
    public static VakitKaydi KayitaCevir(Veri v) =>
        new VakitKaydi(
            v.Imsak,
            v.Gunes,
            v.Ogle,
            v.Ikindi,
            v.Aksam,
            v.Yatsi,
            v.ErtesiImsak,
            v.Timezone,
            v.KonumAd,
            v.Gun,
            v.Lat,
            v.Lon);

    /// <summary>Günlük vakit kaydını vakit-kaydi.json dosyasına yazar.</summary>
    private static void WidgetKaydiniYaz()
    {
        // Any failure in reading back, building the path or writing the file is logged and
        // swallowed, so Kaydet does not throw once the Preferences values are stored.
        try
        {
            var v = Oku();
            if (v is null)
            {
                return;
            }

            var yol = Path.Combine(FileSystem.AppDataDirectory, "widget", "vakit-kaydi.json");
            if (!_widgetYoluGunlugeYazildi)
            {
                _widgetYoluGunlugeYazildi = true;
                Gunluk.Bilgi("widget", "vakit kaydı yolu: " + yol);
            }

            // İçerik değişmediyse diske dokunulmaz.
            VakitKaydiDosyasi.YazDegistiyse(yol, KayitaCevir(v));
        }
        catch (Exception ex)
        {
            Gunluk.Hata("widget", ex, "vakit kaydı yazılamadı");
        }
    }

    /// <summary>Kalıcı bildirim verisini okur; kayıt yoksa null döner.
    /// Lat/Lon eksikse ya da geçersizse null olur.</summary>
    public static Veri? Oku()
    {
        if (!Preferences.Default.Get(VarKey, false))
        {
            return null;
        }

        return new Veri(
            Imsak: Coz(ImsakKey),
            Gunes: Coz(GunesKey),
            Ogle: Coz(OgleKey),
            Ikindi: Coz(IkindiKey),
            Aksam: Coz(AksamKey),
            Yatsi: Coz(YatsiKey),
            ErtesiImsak: Coz(ErtesiImsakKey),
            Timezone: Preferences.Default.Get(TimezoneKey, ""),
            KonumAd: Preferences.Default.Get(KonumKey, ""),
            Gun: GunCoz(),
            Lat: OndalikCoz(LatKey),
            Lon: OndalikCoz(LonKey));
    }

    /// <summary>
    /// Yields null rather than a default date when the key is missing or its text is not exactly
    /// yyyy-MM-dd.
    /// </summary>
    private static DateOnly? GunCoz() =>
        DateOnly.TryParseExact(
            Preferences.Default.Get(GunKey, ""),
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var gun) ? gun : null;

    /// <summary>Lat/Lon'u okur; anahtar yoksa VEYA değer NaN/Infinity ise null.</summary>
    private static double? OndalikCoz(string anahtar)
    {
        // The key check separates a missing coordinate from a stored 0.0, since Get would return
        // the 0d fallback for both; a latitude of exactly 0 therefore stays 0.
        if (!Preferences.Default.ContainsKey(anahtar))
        {
            return null;
        }

        var deger = Preferences.Default.Get(anahtar, 0d);
        return double.IsFinite(deger) ? deger : null;
    }

    private static string Bicim(TimeOnly saat) =>
        saat.ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// A missing or malformed value yields default, that is 00:00, which cannot be told apart from
    /// a stored midnight.
    /// </summary>
    private static TimeOnly Coz(string anahtar) =>
        TimeOnly.TryParseExact(
            Preferences.Default.Get(anahtar, ""),
            "HH:mm",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var t) ? t : default;

    /// <summary>
    /// Snapshot returned by Oku; its nullable Gun, Lat and Lon expose parse failures that the time
    /// fields hide behind 00:00.
    /// </summary>
    public sealed record Veri(
        TimeOnly Imsak,
        TimeOnly Gunes,
        TimeOnly Ogle,
        TimeOnly Ikindi,
        TimeOnly Aksam,
        TimeOnly Yatsi,
        TimeOnly ErtesiImsak,
        string Timezone,
        string KonumAd,
        DateOnly? Gun,
        double? Lat,
        double? Lon);
}
