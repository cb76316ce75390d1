namespace HusuVakti.Core.Kuran;

/// <summary>
/// Fare tekerleği → sayfa adımı kuralı.
/// </summary>
public static class TekerlekMantigi
{
    /// <summary>Tekerlek darbeleri arasındaki kilit süresi (ms).</summary>
    public const long KilitMs = 400L;

    /// <summary>Delta → adım: pozitif = −1, negatif = +1, 0 = yok.</summary>
    public static int Adim(int tekerlekDelta) => tekerlekDelta > 0 ? -1 : tekerlekDelta < 0 ? 1 : 0;

    /// <summary>Kilit güncellenir mi (son darbeden yeterli zaman geçti mi).</summary>
    public static bool KilitAcik(long simdiMs, long sonMs) => simdiMs - sonMs >= KilitMs;
}
