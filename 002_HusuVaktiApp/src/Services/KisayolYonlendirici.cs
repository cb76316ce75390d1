/*
 * Turns shortcut targets and app links into Shell route strings, then navigates once the Shell has
 * a current page. For the reading targets the route depends on the last-read surah and verse kept
 * in Preferences and, for the day's verse target, on the verse of the day from the shared Quran
 * provider.
 */
using HusuVakti.Core.Ui;
using HusuVakti.Core.Kuran;

namespace HusuVakti.App.Services;

/// <summary>
/// Kısayollardan ve uygulama bağlantılarından gelen hedefleri Shell yönlendirmesine çevirir; Shell
/// henüz hazır değilse hazır olana kadar bekler.
/// </summary>
public sealed class KisayolYonlendirici
{
    private readonly KuranSaglayiciFabrikasi _kuranFabrika;
    private readonly HusuVakti.Core.Abstractions.IClock _saat;

    public KisayolYonlendirici(KuranSaglayiciFabrikasi kuranFabrika, HusuVakti.Core.Abstractions.IClock saat)
    {
        _kuranFabrika = kuranFabrika;
        _saat = saat;
    }

    /// <summary>Son okunan sure ve ayetin saklandığı anahtarlar.</summary>
    private const string AnahtarSonSure = "kuran.sonSure";
    private const string AnahtarSonAyet = "kuran.sonAyet";

    /// <summary>
    /// A link that UygulamaBaglantisi cannot resolve produces an already completed task and no
    /// navigation.
    /// </summary>
    public Task BaglantiyaGitAsync(string baglanti)
    {
        KisayolHedefi? hedef = UygulamaBaglantisi.Coz(baglanti);
        return hedef is null ? Task.CompletedTask : GitAsync(hedef);
    }

    /// <summary>
    /// Hedefe uygun Shell yönlendirme yolunu çözer; gerekirse son okunan konumu ve günün ayetini kullanır.
    /// </summary>
    public async Task<string> YolCozAsync(KisayolHedefi hedef)
    {
        // Zikir targets return early without reading preferences or touching the database.
        if (hedef.Tur == KisayolTuru.Zikirmatik)
        {
            return ZikirGiris.AcilisYolu();
        }
        (int Sure, int Ayet)? sonOkunan;
        // Checking for the key lets "never read" stay null rather than turning into the 1:1
        // defaults below.
        if (!Preferences.ContainsKey(AnahtarSonSure))
        {
            sonOkunan = null;
        }
        else
        {
            sonOkunan = (Preferences.Get(AnahtarSonSure, 1), Preferences.Get(AnahtarSonAyet, 1));
        }
        (int Sure, int Ayet)? gunun = null;
        // The verse of the day is fetched only for this target; any failure leaves gunun null.
        if (hedef.Tur == KisayolTuru.GununAyeti)
        {
            try
            {
                var gun = await (await _kuranFabrika.GetAsync()).GununAyetiAsync(_saat);
                if (gun is not null)
                {
                    gunun = (gun.SureNo, gun.AyetNo);
                }
            }
            catch (Exception)
            {
                // Günün ayeti alınamazsa yol onsuz çözülür.
            }
        }
        return KisayolYolu.Yol(hedef, sonOkunan, gunun);
    }

    public async Task GitAsync(KisayolHedefi hedef)
    {
        await ShellHazirOlunca(await YolCozAsync(hedef));
    }

    private static async Task ShellHazirOlunca(string yol)
    {
        // Polls up to 80 times, 250 ms apart, which is about 20 seconds; if the Shell never
        // becomes ready the navigation is dropped silently.
        for (int i = 0; i < 80; i++)
        {
            var shell = Shell.Current;
            if (shell?.CurrentPage is not null)
            {
                try
                {
                    // The route is applied once; a navigation error is swallowed and there is no
                    // retry.
                    await MainThread.InvokeOnMainThreadAsync(() => shell.GoToAsync(yol));
                }
                catch (Exception)
                {
                    // Gezinti başarısız olursa sessizce düşülür.
                }
                return;
            }

            await Task.Delay(250);
        }
    }
}
