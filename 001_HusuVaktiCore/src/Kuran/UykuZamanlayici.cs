/*
 * Tracks a playback sleep timer in one of three modes: a timed countdown measured against a clock
 * the caller supplies, stop-at-end, or off.
 */
namespace HusuVakti.Core.Kuran;

/// <summary>Uyku/dinlence sayacı: belirlenen süre sonunda dinlenmenin
/// durması; UI ve ses durumundan bağımsız, çekirdek kuralı.</summary>
public sealed class UykuZamanlayici
{
    private DateTimeOffset _baslangic;
    private TimeSpan _sure;

    public UykuKipi Kip { get; private set; }

    public void Baslat(TimeSpan sure, DateTimeOffset simdi)
    {
        if (sure <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(sure), "Süre 0'dan büyük olmalı.");
        Kip = UykuKipi.Sure;
        _baslangic = simdi;
        _sure = sure;
    }

    public void SureSonundaDur()
    {
        Kip = UykuKipi.SureSonu;
        _sure = TimeSpan.Zero;
    }

    public void Iptal()
    {
        Kip = UykuKipi.Kapali;
        _sure = TimeSpan.Zero;
    }

    public TimeSpan? Kalan(DateTimeOffset simdi)
    {
        // Only the timed mode has a remaining time; stop-at-end and off return null, so DurmaliMi
        // is false for them. A clock earlier than the start counts as no time elapsed.
        if (Kip != UykuKipi.Sure) return null;
        var gecen = simdi - _baslangic;
        if (gecen < TimeSpan.Zero) gecen = TimeSpan.Zero;
        var kalan = _sure - gecen;
        // Example: 30 minutes started at 10:00 leaves 10 minutes at 10:20 and zero from 10:30 on.
        return kalan < TimeSpan.Zero ? TimeSpan.Zero : kalan;
    }

    public bool DurmaliMi(DateTimeOffset simdi) => Kalan(simdi) is { } k && k <= TimeSpan.Zero;

    /// <summary>''Süre sonunda dur'' kipinde bitişi tek kez bildirir —
    /// çağıran ses durdurma/vurgu akışını buna bağlar (kural çekirdekte).</summary>
    public bool SureBittiBildir()
    {
        // Iptal switches the mode to off, so only the first call after SureSonundaDur returns
        // true.
        if (Kip != UykuKipi.SureSonu) return false;
        Iptal();
        return true;
    }
}
