/*
 * Declares the load-and-save boundary for dhikr data and the automatic counter's run state.
 */
namespace HusuVakti.Core.Zikir;

public interface IZikirDeposu
{
    ZikirDeposuVerisi Yukle();
    void Kaydet(ZikirDeposuVerisi veri);
}

public enum OtomatikSayacDurumu
{
    Durdu,
    Calisiyor,
    Duraklatildi,
}
