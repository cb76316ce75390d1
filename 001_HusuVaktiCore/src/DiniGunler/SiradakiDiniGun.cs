/*
 * Pairs an upcoming religious day with the days left; zero means today.
 */
namespace HusuVakti.Core.DiniGunler;

/// <summary>Sıradaki dini gün — "kaç gün kaldı" banner'ı için.</summary>
public sealed record SiradakiDiniGun(DiniGun Gun, int KalanGun)
{
    public bool Bugun => KalanGun == 0;
}
