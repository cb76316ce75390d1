/*
 * Edits a remembrance store in place and never saves it; the caller must persist the changes. Link
 * updates go to unlinked remembrances whose names match. Deleting a remembrance also removes its
 * dependent entries: history, counter, active selection, and its steps inside sequences.
 */

namespace HusuVakti.Core.Zikir;

/// <summary>Zikir deposu üzerinde zikir ve tesbihat listesi değişiklikleri.</summary>
public static class ZikirVeriIslemleri
{
    /// <summary>
    /// Her güncelleme için adı eşleşen ve henüz Kur'an bağı olmayan ilk zikre bağı ekler.
    /// Depoya yazar; kaydetmez.
    /// </summary>
    /// <returns>Bağ eklenen zikir sayısı.</returns>
    public static int BaglariEkle(
        ZikirDeposuVerisi veri,
        IReadOnlyList<ZikirBagGuncellemesi> guncellemeler)
    {
        var sayi = 0;
        foreach (var guncelleme in guncellemeler)
        {
            // Names are trimmed and compared case-insensitively, and only remembrances without a
            // link qualify; an update with no match is skipped and is not counted.
            var index = veri.Zikirler.FindIndex(z => z.KuranBagi is null
                && string.Equals(z.Ad.Trim(), guncelleme.Ad.Trim(), StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                continue;
            veri.Zikirler[index] = veri.Zikirler[index].Degistir(kuranBagi: guncelleme.KuranBagi, bagiDegistir: true);
            sayi++;
        }
        return sayi;
    }

    /// <summary>
    /// Zikri siler; geçmişi, sayacı ve aktif seçimi temizlenir. Zikri içeren tesbihatlardan
    /// adımları çıkarılır ve ilerlemeleri silinir; adımı kalmayan tesbihat da silinir.
    /// </summary>
    /// <returns>Zikir listede değilse false.</returns>
    public static bool ZikirSil(ZikirDeposuVerisi veri, string zikirId)
    {
        ArgumentNullException.ThrowIfNull(veri);
        // Every entry with this id is removed; if none is found, nothing else is changed.
        if (veri.Zikirler.RemoveAll(z => z.Id == zikirId) == 0)
            return false;

        veri.Gecmis.Remove(zikirId);
        veri.Sayaclar.Remove(zikirId);
        if (veri.AktifZikirId == zikirId)
            veri.AktifZikirId = null;

        // Walks backwards so that RemoveAt does not shift sequences that are still to be visited.
        for (var i = veri.Tesbihatlar.Count - 1; i >= 0; i--)
        {
            var tesbihat = veri.Tesbihatlar[i];
            if (!tesbihat.Adimlar.Any(a => a.ZikirId == zikirId))
                continue;
            // Saved progress for an affected sequence is discarded because its step list changes.
            veri.TesbihatIlerlemeleri.Remove(tesbihat.Id);
            var adimlar = tesbihat.Adimlar.Where(a => a.ZikirId != zikirId).ToList();
            if (adimlar.Count == 0)
            {
                veri.Tesbihatlar.RemoveAt(i);
                continue;
            }
            veri.Tesbihatlar[i] = new Tesbihat(
                tesbihat.Id, tesbihat.Ad, adimlar, tesbihat.Sira, null);
        }
        return true;
    }

    /// <summary>Tesbihatı ve kayıtlı ilerlemesini siler.</summary>
    public static bool TesbihatSil(ZikirDeposuVerisi veri, string tesbihatId)
    {
        ArgumentNullException.ThrowIfNull(veri);
        // Progress is removed even when no sequence matches; the result reports only whether a
        // sequence was removed.
        veri.TesbihatIlerlemeleri.Remove(tesbihatId);
        return veri.Tesbihatlar.RemoveAll(t => t.Id == tesbihatId) > 0;
    }
}
