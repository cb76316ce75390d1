/*
 * Declares the load-and-save boundary for dhikr data, the automatic counter's run state, and the
 * reasons a dhikr entry can be skipped.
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

public enum ZikirAtlamaNedeni
{
    Bos,
    CokUzun,
    ZatenVar,
    Tekrar,
    Sinir,
    GecersizKuranBagi,
}
