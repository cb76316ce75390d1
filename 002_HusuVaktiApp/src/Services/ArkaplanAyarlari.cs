/*
 * Keeps the background on/off flag in Preferences, reading true when unset and raising Degisti
 * only when a set actually changes the stored value.
 */
using Microsoft.Maui.Storage;

namespace HusuVakti.App.Services;

/// <summary>
/// Arka plan ayarı; Preferences'ta saklanır, varsayılan olarak açıktır.
/// Değer değişince <see cref="Degisti"/> olayı tetiklenir.
/// </summary>
public static class ArkaplanAyarlari
{
    private const string Anahtar = "arkaplan.acik";

    /// <summary>Değer her değiştiğinde — uygulama yeniden başlatılmadan yakalanabilsin diye.</summary>
    public static event Action? Degisti;

    public static bool Acik
    {
        get => Preferences.Get(Anahtar, true);
        set
        {
            // Setting the current value writes nothing and raises no event.
            if (Acik == value)
            {
                return;
            }

            Preferences.Set(Anahtar, value);
            Degisti?.Invoke();
        }
    }
}
