using HusuVakti.App.Models;
using HusuVakti.App.Services;
using HusuVakti.Core.Abstractions;

namespace HusuVakti.Tests;

/// <summary>The app's own API clients against the API stand-in.</summary>
[Collection("Uygulama")]
public class ApiTests(Uygulama uygulama)
{
    private static readonly SeciliKonum Istanbul = new(1, "İstanbul", 41.01, 28.98, "Europe/Istanbul");

    [Fact]
    public async Task TodayAndTomorrowsImsak_AcrossTheMonthEnd()
    {
        var saglayici = new ApiVakitSaglayici(uygulama.Sunucu.Istemci(), new VakitCacheDb(), new KonumDeposu(), new SystemClock());
        var ay = await saglayici.GetAyAsync(Istanbul, 2026, 4);

        var sonGun = await saglayici.GetBugunVeErtesiImsakAsync(Istanbul, new DateOnly(2026, 3, 31));

        Assert.False(sonGun.YerelHesap);
        Assert.Equal(ay.Days.Single(g => g.Date == "2026-04-01").Imsak, sonGun.ErtesiImsak);
    }
}
