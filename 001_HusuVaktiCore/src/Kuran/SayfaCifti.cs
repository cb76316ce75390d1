/*
 * Computes two-page spreads for wide screens. Cift maps any page 1–604 to its odd-even pair. Ileri
 * and Geri step a whole spread from that pair's odd page and return null past the first or last
 * spread.
 */
namespace HusuVakti.Core.Kuran;

/// <summary>
/// Geniş ekranda iki sayfalık açılış: tek sayılı sayfa ve ardından gelen
/// çift sayılı sayfa birlikte gösterilir.
/// </summary>
public static class SayfaCifti
{
    /// <summary>Geniş sayılacak en küçük görünüm genişliği (dip).</summary>
    public const double GenisEsikDip = 1200d;

    public static bool GenisMi(double genislikDip) => genislikDip >= GenisEsikDip;

    /// <summary>Çift montajının sayfaları (önce, sonra); sayfa 1–604 dışıysa null.</summary>
    public static (int Onceki, int Sonraki)? Cift(int sayfa)
    {
        if (sayfa < 1 || sayfa > SayfaGezinme.SayfaSayisi)
        {
            return null;
        }

        // Tek sayı = kendisi; çift sayı = bir eksiği (tek).
        var onceki = sayfa % 2 == 1 ? sayfa : sayfa - 1;
        return (onceki, onceki + 1);
    }

    /// <summary>Çift adımıyla sonraki montaj; sınır dışıysa null.</summary>
    public static int? Ileri(int sayfa)
    {
        var c = Cift(sayfa);
        if (c is null)
        {
            return null;
        }

        // Cift(6) is (5, 6), so Ileri(6) is 7. From page 603 or 604 the target 605 is rejected.
        var hedef = c.Value.Onceki + 2;
        return hedef > SayfaGezinme.SayfaSayisi ? null : hedef;
    }

    /// <summary>Çift adımıyla önceki montaj; sınır dışıysa null.</summary>
    public static int? Geri(int sayfa)
    {
        var c = Cift(sayfa);
        if (c is null)
        {
            return null;
        }

        // Geri(2) would give −1 and returns null, while Geri(3) gives 1.
        var hedef = c.Value.Onceki - 2;
        return hedef < 1 ? null : hedef;
    }

    /// <summary>Çift modunda ileri/geri adım.</summary>
    public static int? Adim(int sayfa, bool ileri) => ileri ? Ileri(sayfa) : Geri(sayfa);
}
