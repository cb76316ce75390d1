/*
 * Adds catalog recitations and sequences to a ZikirDeposuVerisi, storing their catalog key in
 * HazirAnahtar so that each catalog entry is added at most once. Later calls for the same key
 * return the existing entry. TesbihatEkle adds each step's recitation through ZikirEkle before
 * adding the sequence itself. New entries get a Sira one past the current maximum.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HusuVakti.Core.Zikir;

/// <summary>
/// Hazır zikir ve tesbihatları depoya referansla ekleyen işlemler.
/// </summary>
public static class HazirZikirIslemleri
{
    /// <summary>Verilen hazır anahtarındaki zikir zaten ekli mi?</summary>
    public static Zikir? EklenmisZikir(ZikirDeposuVerisi veri, string anahtar)
    {
        ArgumentNullException.ThrowIfNull(veri);
        // Keys compare with ordinary string equality, and the first match wins if the collection
        // already holds duplicates.
        return veri.Zikirler.FirstOrDefault(z => z.HazirAnahtar == anahtar);
    }

    /// <summary>Verilen hazır anahtarındaki tesbihat zaten ekli mi?</summary>
    public static Tesbihat? EklenmisTesbihat(ZikirDeposuVerisi veri, string anahtar)
    {
        ArgumentNullException.ThrowIfNull(veri);
        return veri.Tesbihatlar.FirstOrDefault(t => t.HazirAnahtar == anahtar);
    }

    /// <summary>
    /// Hazır zikri referansla ekler; zaten ekliyse idempotan: yeni kayıt üretmez, var olanı döner.
    /// Ad, duaId ve hedef katalog tanımından alınır.
    /// </summary>
    public static Zikir ZikirEkle(ZikirDeposuVerisi veri, HazirZikir hazir, DateTimeOffset simdiUtc)
    {
        ArgumentNullException.ThrowIfNull(hazir);
        Zikir? mevcut = EklenmisZikir(veri, hazir.Anahtar);
        // The existing entry is returned unchanged even if the catalog's name or target now
        // differ.
        if (mevcut is not null) return mevcut;

        Zikir yeni = new(Zikir.YeniId(), hazir.Ad, hazir.Hedef, hazir.DuaId,
            SonrakiSira(veri.Zikirler.Select(x => x.Sira)), simdiUtc,
            hazir.Anahtar);
        veri.Zikirler.Add(yeni);
        return yeni;
    }

    /// <summary>
    /// Hazır tesbihatı verilen adla ekler; adımların zikirleri de referansla eklenir.
    /// Zaten ekliyse var olanı döner.
    /// </summary>
    public static Tesbihat TesbihatEkle(ZikirDeposuVerisi veri, HazirTesbihat hazir,
        string ad, DateTimeOffset simdiUtc)
    {
        ArgumentNullException.ThrowIfNull(hazir);
        Tesbihat? mevcut = EklenmisTesbihat(veri, hazir.Anahtar);
        // Checked before the name is validated, so an already-added sequence is returned even for
        // an invalid ad.
        if (mevcut is not null) return mevcut;

        string temiz = (ad ?? string.Empty).Trim();
        if (temiz.Length is 0 or > Tesbihat.AdEnCok)
        {
            throw new ArgumentException("Tesbihat adı geçersiz.", nameof(ad));
        }
        int adimSayisi = hazir.Adimlar.Count;
        // All validation happens before any recitation is added, so a thrown exception leaves veri
        // unchanged.
        if (adimSayisi is > Tesbihat.AdimEnCok or <= 0 || hazir.Adimlar.Any(a => a.Hedef is < ZikirHedefleri.EnAz or > ZikirHedefleri.EnCok))
        {
            throw new ArgumentException("Hazır tesbihatın adımları geçersiz.", nameof(hazir));
        }

        // A recitation used by several steps, or already added earlier, is stored once, and each
        // of those steps points to the same Id.
        List<TesbihatAdimi> adimlar = hazir.Adimlar
            .Select(a => new TesbihatAdimi(ZikirEkle(veri, a.Zikir, simdiUtc).Id, a.Hedef))
            .ToList();
        Tesbihat yeni = new(Tesbihat.YeniId(), temiz, adimlar,
            SonrakiSira(veri.Tesbihatlar.Select(x => x.Sira)), hazir.Anahtar);
        veri.Tesbihatlar.Add(yeni);
        return yeni;
    }

    /// <summary>
    /// Hazırdan eklenmiş tesbihat düzenlenince anahtarı ne olur? Adımlar değiştiyse bağ kopar
    /// (<c>null</c>); adımlar aynıysa anahtar korunur.
    /// </summary>
    public static string? DuzenlemedeAnahtar(Tesbihat eski, IReadOnlyList<TesbihatAdimi> yeniAdimlar)
    {
        ArgumentNullException.ThrowIfNull(eski);
        ArgumentNullException.ThrowIfNull(yeniAdimlar);
        // Steps are compared by position, so reordering identical steps still breaks the link; for
        // example, [A 33, B 33] edited to [B 33, A 33] returns null.
        if (eski.HazirAnahtar is null || eski.Adimlar.Count != yeniAdimlar.Count) return null;
        for (int i = 0; i < yeniAdimlar.Count; i++)
        {
            if (eski.Adimlar[i].ZikirId != yeniAdimlar[i].ZikirId
                || eski.Adimlar[i].Hedef != yeniAdimlar[i].Hedef)
            {
                return null;
            }
        }
        return eski.HazirAnahtar;
    }

    private static int SonrakiSira(IEnumerable<int> siralar)
    {
        List<int> liste = siralar.ToList();
        // An empty list gives 0; existing values 0 and 3 give 4, so gaps left by removals are not
        // refilled.
        return liste.Count == 0 ? 0 : liste.Max() + 1;
    }
}
