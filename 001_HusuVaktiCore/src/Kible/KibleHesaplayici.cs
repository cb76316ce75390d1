/*
 * Computes the initial great-circle bearing from a given point toward the fixed Kaaba coordinates,
 * in degrees clockwise from north, in the range 0 to 360.
 */
namespace HusuVakti.Core.Kible;

/// <summary>
/// Coğrafi kıble — 21.4225°N, 39.8262°E Kabe'ye doğru azimut (küre üzerinde
/// başlangıç azimutu); pusula kalibrasyonu platform tarafında.
/// </summary>
public static class KibleHesaplayici
{
    /// <summary>Kabe enlemi, derece.</summary>
    public const double KabeEnlem = 21.4225;
    /// <summary>Kabe boylamı, derece.</summary>
    public const double KabeBoylam = 39.8262;

    /// <summary>Azimut, derece (0 = Kuzey, saat yönünde).</summary>
    public static double Bearing(double enlem, double boylam)
    {
        var lat = DereceRadyan(enlem);
        var latK = DereceRadyan(KabeEnlem);
        // Longitude difference from the given point to the target, so the bearing points toward
        // the target.
        var dLon = DereceRadyan(KabeBoylam - boylam);
        var y = Math.Sin(dLon) * Math.Cos(latK);
        var x = Math.Cos(lat) * Math.Sin(latK) - Math.Sin(lat) * Math.Cos(latK) * Math.Cos(dLon);
        // Atan2 gives -180 to 180 degrees. The double modulo maps this into 0 to 360, e.g. -90
        // becomes 270.
        return (RadyanDerece(Math.Atan2(y, x)) % 360 + 360) % 360;
    }

    private static double DereceRadyan(double derece) => derece * Math.PI / 180.0;
    private static double RadyanDerece(double radyan) => radyan * 180.0 / Math.PI;
}
