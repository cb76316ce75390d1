/*
 * Pulses a MAUI element by feeding alpha values, 1.0 down to 0.4 and back, to a caller callback;
 * Baslat and Durdur share one animation name, and AnimasyonlarAcik lets callers check the Windows
 * animation setting first.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
#if WINDOWS
using Windows.UI.ViewManagement;
#endif

namespace HusuVakti.App.Controls;

// Acil ekranindaki nabiz animasyonu icin yardimci.
// Alfa degeri ~1.8 sn'de bir 1.0 → 0.4 → 1.0 arasinda gidip gelir.
public static class NabizYardimcisi
{
    /// <summary>
    /// Baslat commits and Durdur aborts under this name, so both must use it.
    /// </summary>
    public const string AnimasyonAdi = "acil-nabiz";

    // Sistemde animasyonlar aciksa true; ayar okunamazsa da true.
    public static bool AnimasyonlarAcik()
    {
#if WINDOWS
        try
        {
            return new UISettings().AnimationsEnabled;
        }
        catch
        {
            return true;
        }
#else
        return true;
#endif
    }

    // 1800 ms'lik gidis-donus; her 16 ms'de bir uygula(alfa) cagrilir.
    // devam() true dondukce tekrarlanir.
    public static void Baslat(VisualElement sahip, Action<float> uygula, Func<bool> devam)
    {
        var animasyon = new Animation();
        // 0 → 0.5: 1.0 → 0.4
        animasyon.Add(0.0, 0.5, new Animation(
            v => uygula((float)v), 1.0, 0.4, Easing.SinInOut));
        // 0.5 → 1.0: 0.4 → 1.0
        animasyon.Add(0.5, 1.0, new Animation(
            v => uygula((float)v), 0.4, 1.0, Easing.SinInOut));

        // repeat is asked after each 1800 ms cycle; returning false ends the loop.
        animasyon.Commit(sahip, AnimasyonAdi, rate: 16, length: 1800, easing: null,
            finished: null, repeat: devam);
    }

    public static void Durdur(VisualElement sahip) => sahip.AbortAnimation(AnimasyonAdi);
}
