/*
 * Picks the background image for the current period: AktifPeriyot takes the first entry whose
 * Durum is Aktif, and GorselAdi maps that type to a packaged file name, with any unlisted type
 * using the yatsı image.
 */
using HusuVakti.Core.Models;
using HusuVakti.Core.Vakitler;

namespace HusuVakti.Core.Ui;

/// <summary>Aktif periyot ve yerel arka plan görseli eşlemesi.</summary>
public static class ArkaplanEslemesi
{
    /// <summary>Aktif dilim; hiçbiri Aktif değilse Yatsı.</summary>
    public static VakitTuru AktifPeriyot(VakitDurumSonucu sonuc)
    {
        ArgumentNullException.ThrowIfNull(sonuc);
        // A null sonuc throws; an empty list or no active entry yields Yatsi.
        return sonuc.Vakitler.FirstOrDefault(v => v.Durum == VakitDurumu.Aktif)?.Tur ?? VakitTuru.Yatsi;
    }

    /// <summary>Paketli arka plan görselinin dosya adı.</summary>
    public static string GorselAdi(VakitTuru periyot) => periyot switch
    {
        VakitTuru.Imsak => "imsak_kabe_havadan.jpg",
        VakitTuru.Gunes => "gunes_medine_yesilkubbe.jpg",
        VakitTuru.Ogle => "ogle_aksa_gunduz.jpg",
        VakitTuru.Ikindi => "ikindi_arafat_altin.jpg",
        VakitTuru.Aksam => "aksam_kabe_gurup.jpg",
        VakitTuru.Yatsi => "yatsi_medine_gece.jpg",
        _ => "yatsi_medine_gece.jpg",
    };
}
