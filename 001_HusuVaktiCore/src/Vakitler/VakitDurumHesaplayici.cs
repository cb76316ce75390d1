/*
 * Decides, for one day's times, which prayer comes next, how long remains, how urgent the
 * countdown is, and each prayer's state. Local wall times become instants using the zone's offset
 * for that date, and they are compared with utcAn. If no prayer is later today, the next one is
 * tomorrow's İmsak.
 */
using HusuVakti.Core.Models;

namespace HusuVakti.Core.Vakitler;

public sealed record VakitDurumSatiri(VakitTuru Tur, DateTimeOffset An, VakitDurumu Durum);

/// <summary>
/// Sıradaki vakit, ona kalan süre, geri sayım seviyesi ve bugünün vakitlerinin durumları.
/// Bugünün tüm vakitleri geçmişse sıradaki vakit ertesi günün İmsak'ıdır.
/// </summary>
public sealed record VakitDurumSonucu(
    VakitTuru SiradakiTur,
    DateTimeOffset SiradakiAn,
    TimeSpan KalanSure,
    bool SiradakiErtesiGununImsagi,
    GeriSayimSeviyesi Seviye,
    IReadOnlyList<VakitDurumSatiri> Vakitler);

public static class VakitDurumHesaplayici
{
    public static readonly TimeSpan YaklasiyorEsigi = TimeSpan.FromMinutes(30);

    public static readonly TimeSpan AcilEsigi = TimeSpan.FromMinutes(10);

    public static GeriSayimSeviyesi SeviyeBelirle(TimeSpan kalan)
    {
        // Both limits are inclusive, and Acil is checked first because it lies inside the
        // 30-minute range: 10 min gives Acil, 25 gives Yaklasiyor, 31 gives Normal.
        if (kalan <= AcilEsigi) return GeriSayimSeviyesi.Acil;
        if (kalan <= YaklasiyorEsigi) return GeriSayimSeviyesi.Yaklasiyor;
        return GeriSayimSeviyesi.Normal;
    }

    public static VakitDurumSonucu Hesapla(GunlukVakitler bugun, TimeOnly ertesiGunImsak, TimeZoneInfo konumDilimi, DateTimeOffset utcAn)
    {
        ArgumentNullException.ThrowIfNull(bugun);
        ArgumentNullException.ThrowIfNull(konumDilimi);

        DateTimeOffset Utc(DateOnly tarih, TimeOnly saat)
        {
            var yerel = tarih.ToDateTime(saat);
            // The offset is looked up for that wall time in the location's zone, so each date gets
            // its own offset.
            return new DateTimeOffset(yerel, konumDilimi.GetUtcOffset(yerel));
        }

        var vakitler = Enum.GetValues<VakitTuru>()
            .Select(t => (Tur: t, An: Utc(bugun.Tarih, bugun.Saat(t))))
            .ToList();

        var ertesiGunImsakAn = Utc(bugun.Tarih.AddDays(1), ertesiGunImsak);

        // This relies on enum order being chronological. Exactly at a prayer's time, that prayer
        // is no longer next and counts as running.
        var siradakiIndex = vakitler.FindIndex(v => v.An > utcAn);
        var ertesiGunGerekli = siradakiIndex < 0;
        var (siradakiTur, siradakiAn) = ertesiGunGerekli
            ? (VakitTuru.Imsak, ertesiGunImsakAn)
            : vakitler[siradakiIndex];

        // The index is -1 before İmsak, so no row is Aktif. Between Öğle and İkindi, Öğle is
        // Aktif, İkindi is Siradaki, earlier prayers are Gecti and later ones are
        // Gelecek.
        var aktifIndex = vakitler.FindLastIndex(v => v.An <= utcAn);
        var satirlar = vakitler.Select((v, i) => new VakitDurumSatiri(
            v.Tur, v.An,
            i == siradakiIndex ? VakitDurumu.Siradaki :
            i == aktifIndex ? VakitDurumu.Aktif :
            v.An <= utcAn ? VakitDurumu.Gecti :
            VakitDurumu.Gelecek)).ToList();

        var kalan = siradakiAn - utcAn;
        return new VakitDurumSonucu(siradakiTur, siradakiAn, kalan, ertesiGunGerekli, SeviyeBelirle(kalan), satirlar);
    }
}
