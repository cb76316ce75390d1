/*
 * Urgency levels for a countdown, and the state of each prayer time relative to now.
 */
namespace HusuVakti.Core.Vakitler;

/// <summary>Geri sayımın aciliyet seviyesi.</summary>
public enum GeriSayimSeviyesi
{
    Normal,
    Yaklasiyor,
    Acil,
}

/// <summary>Tek bir vaktin şu ana göre durumu.</summary>
public enum VakitDurumu
{
    Gecti,
    Aktif,
    Siradaki,
    Gelecek,
}
