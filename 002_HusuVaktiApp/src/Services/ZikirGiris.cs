/*
 * Works out the Shell route for the remembrance page from the active counter and the last opened
 * sequence, then navigates there on the main thread. A missing service container or any failure
 * falls back to the zikirler route.
 */
using HusuVakti.Core.Zikir;
using Microsoft.Extensions.DependencyInjection;

namespace HusuVakti.App.Services;

/// <summary>
/// Zikir sayfasına giriş: son açılan zikir ve tesbihata göre açılış yolunu
/// üretir ve oraya gider.
/// </summary>
public static class ZikirGiris
{
    /// <summary>Son açılan tesbihatın tercih anahtarı.</summary>
    public const string AnahtarSonTesbihat = "zikir.sonTesbihat";

    public static string AcilisYolu()
    {
        try
        {
            if (Microsoft.Maui.IPlatformApplication.Current?.Services
                is not { } sp || sp.GetService<ZikirServisi>() is not { } zikir)
            {
                return "zikirler";
            }

            // Bulunamayan bir tesbihat id'si boş sayılır.
            string? son = Preferences.Default.Get(AnahtarSonTesbihat, "");
            // A stored id may name a sequence deleted since it was saved, so it is checked against
            // the service before reaching ZikirYolu.
            if (zikir.TesbihatBul(son) is null)
            {
                son = "";
            }

            return ZikirYolu.Acilis(zikir.ZikirBul(zikir.AktifZikirId)?.Id, son);
        }
        catch (Exception ex)
        {
            Gunluk.Hata("zikir", ex, "açılış yolu çözülemedi");
            return "zikirler";
        }
    }

    /// <summary>
    /// Route resolution and navigation both run inside the main-thread call.
    /// </summary>
    public static Task GitAsync() => MainThread.InvokeOnMainThreadAsync(
        () => Shell.Current.GoToAsync(AcilisYolu()));
}
