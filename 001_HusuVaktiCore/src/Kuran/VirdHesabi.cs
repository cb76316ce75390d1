/*
 * Records what was read today toward a daily reading goal (pages, verses or juz) and decides when
 * the daily reminder should fire. Kaydet folds a reading into a VirdDurumu, Ilerleme measures it
 * against a VirdHedefi, and HatirlatmaGerekliMi combines that progress with the clock and the last
 * reminder day. All methods are pure and return new records, so the caller must store the result.
 * After showing a reminder, the caller must call HatirlatildiIsaretle, or the reminder fires again
 * on the next check that day.
 */
using HusuVakti.Core;
using HusuVakti.Core.Kuran.Takip;
using HusuVakti.Core.Kuran;

namespace HusuVakti.Core.Kuran;

/// <summary>
/// Günlük vird ilerlemesi ve hatırlatma kararı. Gün değişince ilerleme
/// sıfırlanır; "bugün" çağıran tarafından verilir.
/// </summary>
public static class VirdHesabi
{
    /// <summary>
    /// Packs chapter and verse into one number, e.g. 2:255 becomes 2255. Codes stay distinct only
    /// while AyetNo is below 1000.
    /// </summary>
    public static int AyetKodu(AyetKonumu a) => a.SureNo * 1000 + a.AyetNo;

    public static VirdDurumu Kaydet(
        VirdDurumu durum,
        DateOnly bugun,
        int? sayfa = null,
        AyetKonumu? ayet = null,
        int? cuz = null)
    {
        // A state from another day starts over empty. It keeps SonHatirlatmaGunu so that the
        // once-a-day reminder rule survives the reset.
        var baz = durum.Gun == bugun
            ? durum
            : new VirdDurumu { Gun = bugun, SonHatirlatmaGunu = durum.SonHatirlatmaGunu };

        // Each argument is added only when it is present and in range. A null or out-of-range
        // value leaves its list as it was, so one call can record any mix of page, verse and juz.
        return baz with
        {
            OkunanSayfalar = sayfa is >= 1 and <= SayfaGezinme.SayfaSayisi
                ? Ekle(baz.OkunanSayfalar, sayfa.Value)
                : baz.OkunanSayfalar,
            OkunanAyetler = ayet is { SureNo: >= 1 and <= SureGezinme.SureSayisi } konum && konum.AyetNo >= 1
                ? Ekle(baz.OkunanAyetler, AyetKodu(konum))
                : baz.OkunanAyetler,
            TamamlananCuzler = cuz is >= 1 and <= CuzHesaplayici.CuzSayisi
                ? Ekle(baz.TamamlananCuzler, cuz.Value)
                : baz.TamamlananCuzler
        };
    }

    /// <summary>
    /// Returns the same list when the value is already there, so repeats are not counted twice.
    /// Otherwise it returns a new sorted copy and never changes the input list.
    /// </summary>
    private static IReadOnlyList<int> Ekle(IReadOnlyList<int> liste, int deger)
    {
        if (liste.Contains(deger))
            return liste;
        var kopya = new List<int>(liste) { deger };
        kopya.Sort();
        return kopya;
    }

    public static VirdIlerlemesi Ilerleme(VirdDurumu durum, VirdHedefi hedef, DateOnly bugun)
    {
        // A target of zero or below counts as 1, so a goal can never be met by reading nothing.
        var hedefSayi = Math.Max(1, hedef.Miktar);
        // A state left from an earlier day counts as 0 done, even if Kaydet has not yet reset it.
        var tamamlanan = durum.Gun != bugun
            ? 0
            : hedef.Tur switch
            {
                VirdTuru.Sayfa => durum.OkunanSayfalar.Count,
                VirdTuru.Ayet => durum.OkunanAyetler.Count,
                _ => durum.TamamlananCuzler.Count
            };
        return new VirdIlerlemesi(tamamlanan, hedefSayi, tamamlanan >= hedefSayi);
    }

    public static bool HatirlatmaGerekliMi(
        VirdDurumu durum,
        VirdHedefi hedef,
        DateTimeOffset yerelSimdi,
        TimeOnly hatirlatmaSaati)
    {
        // Date and time are taken from the wall-clock part of the offset. The offset itself is
        // ignored, so the caller must pass local time.
        var bugun = DateOnly.FromDateTime(yerelSimdi.DateTime);
        var simdikiSaat = TimeOnly.FromDateTime(yerelSimdi.DateTime);
        return !Ilerleme(durum, hedef, bugun).Tamam
               && simdikiSaat >= hatirlatmaSaati
               && durum.SonHatirlatmaGunu != bugun;
    }

    public static VirdDurumu HatirlatildiIsaretle(VirdDurumu durum, DateOnly bugun) =>
        durum with { SonHatirlatmaGunu = bugun };
}
