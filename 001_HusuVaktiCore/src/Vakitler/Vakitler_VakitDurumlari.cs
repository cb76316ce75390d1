/*
 * Urgency levels for a countdown, and the state of each prayer time relative to now.
 */
namespace HusuVakti.Core.Vakitler;

public enum GeriSayimSeviyesi
{
    Normal,
    Yaklasiyor,
    Acil,
}

public enum VakitDurumu
{
    Gecti,
    Aktif,
    Siradaki,
    Gelecek,
}
