using System.Globalization;
using HusuVakti.App.Models;
using HusuVakti.App.Services;
using HusuVakti.App.ViewModels;
using HusuVakti.Core.Abstractions;

namespace HusuVakti.Tests;

/// <summary>The app's own API clients against the API stand-in.</summary>
[Collection("Uygulama")]
public class ApiTests(Uygulama uygulama)
{
    private static readonly SeciliKonum Istanbul = new(1, "İstanbul", 41.01, 28.98, "Europe/Istanbul");

    [Fact]
    public async Task MonthOfTimes_ComesFromTheServer()
    {
        var saglayici = new ApiVakitSaglayici(uygulama.Sunucu.Istemci(), new VakitCacheDb(), new KonumDeposu(), new SystemClock());

        var ay = await saglayici.GetAyAsync(Istanbul, 2026, 3);

        Assert.False(ay.YerelHesap);
        Assert.Equal(31, ay.Days.Count);
        Assert.All(ay.Days, g => Assert.All(new[] { g.Imsak, g.Gunes, g.Ogle, g.Ikindi, g.Aksam, g.Yatsi },
            s => TimeOnly.ParseExact(s, "HH:mm", CultureInfo.InvariantCulture)));
        var gun = ay.Days.Single(g => g.Date == "2026-03-15");
        Assert.Equal("13:18", gun.Ogle);
        Assert.EndsWith("Ramazan 1447", gun.Hijri.Formatted);
    }

    [Fact]
    public async Task LocationSearch_FindsAnkara_AndABlankSearchAsksNothing()
    {
        var vm = new KonumAramaViewModel(uygulama.Sunucu.Istemci(), new KonumDeposu());

        await vm.AraAsync("Ankara");
        var ankara = Assert.Single(vm.Sonuclar, s => s.Name == "Ankara");
        Assert.Equal("Europe/Istanbul", ankara.Timezone);
        Assert.Equal("TR", ankara.CountryCode);

        await vm.AraAsync("   ");
        Assert.Empty(vm.Sonuclar);
        Assert.Contains("yaz", vm.DurumMesaji);
    }

    [Fact]
    public async Task VerseAudio_MapsEachVerseToItsFileOnTheServer()
    {
        for (var ayet = 1; ayet <= 7; ayet++)
            File.WriteAllBytes(Path.Combine(uygulama.Sunucu.SesKlasoru, $"001{ayet:000}.mp3"), [0xFF, 0xFB, 0x90, (byte)ayet]);
        var saglayici = new ApiSesKiraatSaglayici(uygulama.Sunucu.Istemci());

        var sesler = await saglayici.SureSesleriAsync(1, 7);

        Assert.Equal(Enumerable.Range(1, 7), sesler.Select(s => s.AyetNo));
        using var indirici = new HttpClient();
        Assert.Equal(7, (await indirici.GetByteArrayAsync(sesler[6].Url))[3]);
    }

    [Fact]
    public async Task TodayAndTomorrowsImsak_AcrossTheMonthEnd_AndOnTheDeviceWhenOffline()
    {
        var saglayici = new ApiVakitSaglayici(uygulama.Sunucu.Istemci(), new VakitCacheDb(), new KonumDeposu(), new SystemClock());
        var ay = await saglayici.GetAyAsync(Istanbul, 2026, 4);

        var sonGun = await saglayici.GetBugunVeErtesiImsakAsync(Istanbul, new DateOnly(2026, 3, 31));

        Assert.False(sonGun.YerelHesap);
        Assert.Equal(ay.Days.Single(g => g.Date == "2026-04-01").Imsak, sonGun.ErtesiImsak);

        using var olu = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9") };
        var cevrimdisi = new ApiVakitSaglayici(olu, new VakitCacheDb(), new KonumDeposu(), new SystemClock());
        // Another id, so the month cached above is not what answers.
        var yerel = await cevrimdisi.GetBugunVeErtesiImsakAsync(Istanbul with { Id = 2 }, new DateOnly(2026, 3, 15));
        Assert.True(yerel.YerelHesap);
        Assert.Equal("13:18", yerel.Bugun.Ogle);
    }
}
