/*
 * Keeps per-chapter memorization records: start date, repetition count and last repetition. Esitle
 * derives the set of chapters being memorized from an EzberDefteri, and TekrarKaydet counts a
 * repetition. Both change the shared TakipVerisi in place and report whether anything changed. The
 * caller saves that data afterwards.
 */
namespace HusuVakti.Core.Kuran.Takip;

/// <summary>
/// Ezber ilerlemesi. Ayet ezberi
/// <see cref="EzberDefteri"/>'nden okunur (tek doğruluk kaynağı); burada
/// başlangıç/tekrar/göç damgaları tutulur, defterle <see cref="Esitle"/> edilir.
/// </summary>
public sealed class EzberTakibi
{
    /// <summary>
    /// The same TakipVerisi instance may be shared with other trackers. Every change here is
    /// visible to them and is saved by whoever saves that object.
    /// </summary>
    private readonly TakipVerisi _veri;

    public EzberTakibi(TakipVerisi veri)
    {
        _veri = veri;
    }

    public SureEzber? Bul(int sureNo) => _veri.Ezberler.FirstOrDefault(e => e.SureNo == sureNo);

    /// <summary>
    /// Defterde ayeti olan sureler için eksik satırları oluşturur. Mevcut
    /// satırların bilinen başlangıcına dokunmaz — yaşayan bir ezberin
    /// başlangıcı geçmişe değişmez. Göç yalnız satır YENİ
    /// oluşturulurken uygulanır (ilk açılış defteri eskiden sayılır).
    /// </summary>
    public bool Esitle(EzberDefteri defter, DateOnly bugun, bool goc = false)
    {
        var degisti = false;
        // Visits chapters 1 to 114 and acts only on those with at least one memorized verse in the
        // notebook. Rows for chapters with none are left untouched.
        for (var s = 1; s <= SureGezinme.SureSayisi; s++)
        {
            if (defter.Sureden(s).Count == 0)
                continue;
            var kayit = Bul(s);
            if (kayit is null)
            {
                // A row created during migration has no start date and is flagged Goc, so later
                // calls to Esitle never stamp it.
                _veri.Ezberler.Add(new SureEzber
                {
                    SureNo = s,
                    Baslangic = goc ? null : bugun,
                    Goc = goc
                });
                degisti = true;
            }
            else if (kayit.Baslangic is null && !kayit.Goc && !goc)
            {
                // Göçle açılmamış ve başlangıcı olmayan satır bugünle damgalanır.
                kayit.Baslangic = bugun;
                degisti = true;
            }
        }
        // True tells the caller there is something new to save.
        return degisti;
    }

    /// <summary>Sure tekrar ediyorum → sayı ve tarih.</summary>
    public bool TekrarKaydet(int sureNo, DateOnly bugun)
    {
        // Chapter numbers outside 1 to 114 are rejected and nothing changes.
        if (sureNo is < 1 or > SureGezinme.SureSayisi) return false;
        var kayit = Bul(sureNo);
        if (kayit is null)
        {
            // A row created here has no start date. Esitle later stamps it with the current day
            // once the notebook holds verses for that chapter, unless Esitle is running a
            // migration.
            kayit = new SureEzber { SureNo = sureNo };
            _veri.Ezberler.Add(kayit);
        }
        kayit.TekrarSayisi++;
        kayit.SonTekrar = bugun;
        return true;
    }
}
