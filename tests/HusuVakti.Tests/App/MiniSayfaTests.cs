// The mini window's page (opened by the Windows head's MiniPencereYonetici), shown in the started
// app: today's times for the chosen place, and its one-second countdown.
using HusuVakti.App.Models;
using HusuVakti.App.Pages;
using HusuVakti.App.Services;
using Microsoft.Extensions.DependencyInjection;

namespace HusuVakti.Tests;

/// <summary>
/// The collection makes xUnit run this class one test at a time with the other page tests, because
/// they all drive the one shared app and its navigation stack.
/// </summary>
[Collection("Uygulama")]
public class MiniSayfaTests(Uygulama uygulama)
{
    [Fact]
    public async Task MiniWindow_ShowsTodaysTimes_AndItsCountdownMoves()
    {
        var host = uygulama.Host;
        var istanbul = new SeciliKonum(1, "İstanbul", 41.01, 28.98, "Europe/Istanbul");
        new KonumDeposu().Kaydet(istanbul);
        // Today is taken in Istanbul's time zone rather than the machine's, so the expected day
        // matches the chosen place even when the two dates differ.
        var bugun = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, KonumDeposu.DilimCoz(istanbul)).DateTime);
        // The expected times come from the same provider the page reads, so the test does not
        // depend on fixed clock values.
        var gun = (await host.Services.GetRequiredService<ApiVakitSaglayici>().GetBugunVeErtesiImsakAsync(istanbul, bugun)).Bugun;

        // The push result is discarded. The following "show" command lets the host run the queued
        // UI work and render the page.
        MainThread.BeginInvokeOnMainThread(() => _ = Shell.Current.Navigation.PushAsync(host.Services.GetRequiredService<MiniSayfa>()));
        host.Komut("show", yazdir: false);
        try
        {
            var once = host.Goster();
            Assert.IsType<MiniSayfa>(host.GorunenSayfa);
            Assert.All(new[] { gun.Imsak, gun.Gunes, gun.Ogle, gun.Ikindi, gun.Aksam, gun.Yatsi }, s => Assert.Contains(s, once));
            Assert.Contains(gun.Hijri.Formatted, once);

            host.Komut("wait 2", yazdir: false);
            // After two seconds only the countdown should change the rendered text, so equal
            // snapshots mean the timer did not tick.
            Assert.NotEqual(once, host.Goster());
        }
        finally
        {
            // Going back in finally leaves the stack as it was for the next test, even when an
            // assertion fails.
            host.Komut("back", yazdir: false);
        }
    }
}
