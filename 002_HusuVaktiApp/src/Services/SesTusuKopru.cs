/*
 * Passes hardware volume-key events from the platform layer to subscribers through a static switch
 * and event. Only the first press of a key raises TusaBasildi. While the switch is on, every event is
 * reported as consumed.
 */
namespace HusuVakti.App.Services;

// Aygıtın ses tuşlarını platform katmanından oynatma tarafına ileten köprü.
public static class SesTusuKopru
{
    /// <summary>
    /// The volatile modifier makes a change written on one thread visible to the platform thread
    /// that calls Isle.
    /// </summary>
    public static volatile bool Etkin;
    // true = artır; false = azalt
    public static event Action<bool>? TusaBasildi;

    // Platform katmanından çağrılır. True dönerse tuş olayı burada tüketilmiş demektir.
    public static bool Isle(bool artir, bool basildi, bool tekrar)
    {
        if (!Etkin) return false;
        // Key releases and auto-repeats are still consumed but raise no event, so holding a key
        // steps the volume only once.
        if (basildi && !tekrar) TusaBasildi?.Invoke(artir);
        return true;
    }
}
