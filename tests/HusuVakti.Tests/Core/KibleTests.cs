using HusuVakti.Core.Kible;
using HusuVakti.Core.Konum;

namespace HusuVakti.Tests;

public class KibleTests
{
    [Theory]
    [InlineData(41.01, 28.98, 151.6)]      // Istanbul
    [InlineData(-6.2088, 106.8456, 295.1)] // Jakarta: west of north, kept in 0–360
    [InlineData(31.4225, 39.8262, 180.0)]  // due north of the Kaaba
    [InlineData(11.4225, 39.8262, 0.0)]    // due south of the Kaaba
    public void QiblaBearing_DegreesClockwiseFromNorth(double lat, double lon, double beklenen)
    {
        var b = KibleHesaplayici.Bearing(lat, lon);
        Assert.InRange(b, 0, 360 - 1e-9);
        Assert.Equal(beklenen, b, 0.15);
    }

    [Theory]
    [InlineData(41.01, 28.98, 39.93, 32.86, 349.5)]    // Istanbul – Ankara
    [InlineData(41.01, 28.98, 41.01, 28.98, 0.0)]
    [InlineData(0.0, 0.0, 0.0, 180.0, 20015.1)]        // antipodes: half the circumference, not NaN
    public void Distance_GreatCircleKm(double lat1, double lon1, double lat2, double lon2, double beklenen) =>
        Assert.Equal(beklenen, KonumMesafe.Haversine(lat1, lon1, lat2, lon2), 0.5);
}
