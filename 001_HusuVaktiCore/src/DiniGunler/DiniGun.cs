/*
 * One religious day of the published calendar. The list stores its names as given (often in
 * capitals); the Gosterim members title-case them with Turkish rules for display.
 */
using HusuVakti.Core.Text;

namespace HusuVakti.Core.DiniGunler;

/// <summary>Takvimdeki tek dini gün.</summary>
public sealed record DiniGun(int Yil, string Ad, DateOnly Miladi, string Hicri, string HaftaGunu)
{
    public string GosterimAdi => TurkceBaslik.Uygula(Ad.Trim());
    public string GosterimHicri => TurkceBaslik.Uygula(Hicri.Trim());
    public string GosterimHaftaGunu => TurkceBaslik.Uygula(HaftaGunu.Trim());
}
