/*
 * Custom entry point that registers the process under a fixed key so only one instance runs,
 * redirecting or dropping any later launch before the WinUI application starts.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using WinRT;

namespace HusuVakti.App.WinUI;

/// <summary>
/// Uygulama giriş noktası — <b>tek örnek</b> garantisi.
///
/// İkinci örnek başlatılınca etkinleştirmesini mevcut örneğe yönlendirip hemen
/// çıkar; mevcut örnek pencereyi öne getirir. <c>--tepsi</c> argümanıyla
/// başlatılan süreç ilk pencereyi açmadan tepside oturur; uygulama zaten
/// çalışıyorsa böyle bir süreç hiçbir şey yapmadan çıkar.
/// </summary>
public static class Program
{
    private const string TekInstanceAnahtari = "HusuVaktiApp-TekInstance";
    public const string TepsiArgumani = "--tepsi";

    /// <summary>Bu süreç tepsi modunda mı açıldı?</summary>
    public static bool TepsideBasla { get; private set; }

    [STAThread]
    private static int Main(string[] args)
    {
        // COM wrappers are initialized before any WinRT call, including the AppInstance calls
        // below.
        ComWrappersSupport.InitializeComWrappers();
        // The check is case-insensitive, so --TEPSI also starts the app in the tray.
        TepsideBasla = args.Contains(TepsiArgumani, StringComparer.OrdinalIgnoreCase);

        var anahtar = AppInstance.FindOrRegisterForKey(TekInstanceAnahtari);

        // Not current means another process already owns the key.
        if (!anahtar.IsCurrent)
        {
            if (TepsideBasla)
            {
                // Zaten çalışıyorsa öne çıkarma; bu süreç sessizce çıkar.
                return 0;
            }

            var aktivasyon = AppInstance.GetCurrent().GetActivatedEventArgs();
            // Waited on synchronously so the redirection completes before this process returns and
            // exits.
            anahtar.RedirectActivationToAsync(aktivasyon).AsTask().GetAwaiter().GetResult();
            return 0;
        }

        // İkinci örnek etkinleştirmeyi yönlendirdiğinde pencereyi ön plana getir.
        AppInstance.GetCurrent().Activated += (_, _) => TrayYonetici.PencereyiGoster();

        Microsoft.UI.Xaml.Application.Start(param =>
        {
            // Installing the dispatcher-queue context makes awaits in the app resume on the UI
            // thread.
            var context = new DispatcherQueueSynchronizationContext(
                DispatcherQueue.GetForCurrentThread());
            SynchronizationContext.SetSynchronizationContext(context);
            new App();
        });
        return 0;
    }
}
