namespace HusuVakti.Core.Zikir;

/// <summary>
/// Bir günün zikir toplamı.
/// </summary>
public readonly record struct ZikirGunToplami(DateOnly Gun, long Toplam);
