/*
 * Computes the great-circle distance in kilometres between two latitude/longitude points given in
 * degrees, using the haversine formula on a sphere.
 */
namespace HusuVakti.Core.Konum;

/// <summary>
/// İki konum arasındaki mesafe.
/// </summary>
public static class KonumMesafe
{
    /// <summary>
    /// Mean Earth radius in km. Every result scales linearly with it.
    /// </summary>
    private const double DunyaYaricapKm = 6371.0088;

    /// <summary>Haversine formülü — iki nokta arasındaki büyük daire mesafesi, km.</summary>
    public static double Haversine(double enlem1, double boylam1, double enlem2, double boylam2)
    {
        var dLat = Rad(enlem2 - enlem1);
        var dLon = Rad(boylam2 - boylam1);
        var lat1 = Rad(enlem1);
        var lat2 = Rad(enlem2);
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                + Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // Clamping at 1 keeps rounding error from pushing Asin outside its domain and returning
        // NaN for nearly opposite points.
        return 2 * DunyaYaricapKm * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    private static double Rad(double derece) => derece * Math.PI / 180.0;
}
