/*
 * Derives the full-reading (hatim) records from the set of juz read so far. Esitle opens a record,
 * closes it or removes it. Only the last record in the shared list is treated as the current one.
 * The properties only read that same list, and Esitle changes it in place. The caller saves the
 * data when Esitle returns true.
 */
namespace HusuVakti.Core.Kuran.Takip;

/// <summary>
/// Hatim tamamlama sayacı + devam eden hatim kaydı.
/// <para>
/// Hatim durumu okunan cüzlerden <see cref="Esitle"/> ile türetilir:
/// <list type="bullet">
///   <item>30 — hatim bitti: açık kayıt kapatılır; kayıt yoksa biten bir kayıt eklenir.</item>
///   <item>0 — boş dosya (sıfırlama): açık kaydın sarkan varsayılanı silinir.</item>
///   <item>1..29 — hatim sürüyor: kayıt yoksa açılır.</item>
/// </list>
/// Başlangıç tarihi bilinmiyorsa (göç) yalnız bitiş damgalanır.
/// </para>
/// </summary>
public sealed class HatimTakibi
{
    private readonly TakipVerisi _veri;

    public HatimTakibi(TakipVerisi veri)
    {
        _veri = veri;
    }

    /// <summary>Tüm hatim kayıtları (en yenisi sonda).</summary>
    public IReadOnlyList<HatimKaydi> Kayitlar => _veri.Hatimler;

    public int TamamlananSayi => _veri.Hatimler.Count(h => h.Tamam);

    /// <summary>Sürmekte olan hatim; yoksa <c>null</c>.</summary>
    public HatimKaydi? Acik => _veri.Hatimler.LastOrDefault(h => !h.Tamam);

    /// <summary>
    /// <paramref name="okunanCuzler"/> dosyasındaki (tekil, 1..30) sayıyla
    /// hatim durumunu türetir: dolu+ilerliyor → kayıt yoksa aç;
    /// dolu+bitiyor → kaydı damgala (gerekirse +1 sayar); boş → sarkan kaydı
    /// sil. true ⇒ değişti (defter kaydedilebilir).
    /// </summary>
    public bool Esitle(IReadOnlyCollection<int> okunanCuzler, DateOnly bugun, bool goc = false)
    {
        // Ignores invalid and repeated juz, e.g. [1, 1, 2, 31] counts as 2.
        var sayi = okunanCuzler.Where(c => c is >= 1 and <= CuzHesaplayici.CuzSayisi).Distinct().Count();
        var bitti = sayi == CuzHesaplayici.CuzSayisi;
        // Esitle looks only at the very last record, whether or not it is finished.
        var acik = _veri.Hatimler.LastOrDefault();
        var ilerliyor = acik is { Tamam: false };

        if (ilerliyor)
        {
            if (bitti)
            {
                // Completing all 30 juz closes the open record by stamping its end date.
                acik!.Bitis = bugun;
                return true;
            }
            if (sayi == 0)
            {
                // An empty set while a record is open means the reading was reset, so the open
                // record is dropped.
                _veri.Hatimler.Remove(acik!);
                return true;
            }
            // A count of 1 to 29 with a record already open changes nothing.
            return false;
        }

        if (sayi == 0)
            return false;
        if (bitti)
        {
            // The last record is already finished and all 30 juz are still read, so this
            // completion was already counted.
            if (acik is not null)
                return false;
            // Hiç kaydı açılmamış tam defter: hatim +1 sayılır ve bitiş damgalanır.
            _veri.Hatimler.Add(new HatimKaydi { No = 1, Baslangic = null, Bitis = bugun });
            return true;
        }
        // Yeni hatim: başlangıç yalnız kesin tek cüzle bugünse (göç → null).
        var yeniNo = (acik?.No ?? 0) + 1;
        // The start is known only when exactly one juz has been read. E.g. first seeing 5 juz
        // already read gives a null start.
        var baslangic = !goc && sayi == 1 ? bugun : (DateOnly?)null;
        _veri.Hatimler.Add(new HatimKaydi { No = yeniNo, Baslangic = baslangic });
        return true;
    }
}
