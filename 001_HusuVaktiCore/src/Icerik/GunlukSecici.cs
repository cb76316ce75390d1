/*
 * Turns the local date into a stable index into a content pool, so every call on the same day
 * picks the same item. ToplamGun counts days since Epoch, and GununSirasi wraps that count into 0
 * to pool size minus 1. GununIndeksi chains the two.
 */
using HusuVakti.Core.Abstractions;

namespace HusuVakti.Core.Icerik;

/// <summary>
/// Deterministik gün dizinleyici: aynı gün için aynı havuz sırası.
/// </summary>
public static class GunlukSecici
{
    /// <summary>
    /// Gün sayımının başladığı tarih.
    /// </summary>
    public static readonly DateOnly Epoch = new(2025, 1, 1);

    /// <summary>Yerel bugünün epoch'tan bu yana gün sayısı.</summary>
    public static int ToplamGun(IClock saat)
    {
        ArgumentNullException.ThrowIfNull(saat);
        // Uses only the clock's local date, so the index changes at local midnight.
        var bugun = DateOnly.FromDateTime(saat.LocalNow.Date);
        return bugun.DayNumber - Epoch.DayNumber;
    }

    /// <summary>Toplam günün havuza göre modu → 0..havuz-1 (havuz boşsa 0).</summary>
    public static int GununSirasi(int toplamGun, int havuz)
    {
        if (havuz <= 0) return 0;
        // The second modulo keeps dates before Epoch in range, e.g. day -1 with a pool of 7 gives
        // ((-1 % 7) + 7) % 7 = 6.
        return ((toplamGun % havuz) + havuz) % havuz;
    }

    /// <summary>Saatten doğrudan bugünün havuz sırası.</summary>
    public static int GununIndeksi(IClock saat, int havuz) => GununSirasi(ToplamGun(saat), havuz);
}
