/*
 * Stores the chosen location as five separate Preferences values and reads them back into a
 * SeciliKonum. It also resolves the location's time zone, falling back to the device's zone when
 * the id is unknown or invalid.
 */
using HusuVakti.App.Models;

namespace HusuVakti.App.Services;

/// <summary>
/// Seçilen konumu Preferences'ta saklar.
/// </summary>
public sealed class KonumDeposu
{
    private const string IdAnahtari = "konum.id";
    private const string AdAnahtari = "konum.ad";
    private const string LatAnahtari = "konum.lat";
    private const string LonAnahtari = "konum.lon";
    private const string TimezoneAnahtari = "konum.timezone";

    public SeciliKonum? Getir()
    {
        // Only the id key marks a saved location; any other key that is missing comes back as its
        // default, 0 or an empty name.
        if (!Preferences.ContainsKey(IdAnahtari))
        {
            return null;
        }

        return new SeciliKonum(
            Id: Preferences.Get(IdAnahtari, 0),
            Ad: Preferences.Get(AdAnahtari, ""),
            Lat: Preferences.Get(LatAnahtari, 0d),
            Lon: Preferences.Get(LonAnahtari, 0d),
            Timezone: Preferences.Get(TimezoneAnahtari, ""));
    }

    /// <summary>
    /// Each field is written separately, so an interrupted save can leave a mix of old and new
    /// values.
    /// </summary>
    public void Kaydet(SeciliKonum konum)
    {
        Preferences.Set(IdAnahtari, konum.Id);
        Preferences.Set(AdAnahtari, konum.Ad);
        Preferences.Set(LatAnahtari, konum.Lat);
        Preferences.Set(LonAnahtari, konum.Lon);
        Preferences.Set(TimezoneAnahtari, konum.Timezone);
    }

    /// <summary>
    /// Konumun saat dilimini çözer; dilim bulunamaz ya da geçersizse cihazın yerel saat dilimine düşülür.
    /// </summary>
    public static TimeZoneInfo DilimCoz(SeciliKonum konum)
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(konum.Timezone);
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            // Any other exception from the lookup still propagates to the caller.
            return TimeZoneInfo.Local;
        }
    }
}
