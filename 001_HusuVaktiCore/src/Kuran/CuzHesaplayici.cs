/*
 * Finds which of the 30 parts a sura and verse fall in by scanning an ordered table of part
 * starts, and returns a part's start by number; both methods need the table sorted and holding
 * exactly CuzSayisi entries.
 */
namespace HusuVakti.Core.Kuran;

/// <summary>Bir sûre ve ayetin hangi cüze düştüğünü bulur; cüzlerin başlangıç sûre/ayetini verir.</summary>
public static class CuzHesaplayici
{
    public const int CuzSayisi = 30;

    public static int CuzNo(int sureNo, int ayetNo)
    {
        // Scanning from the end, the first start at or before the verse wins: for sura 2 verse
        // 200, (2,253) fails and (2,142) matches, giving part 2.
        for (var i = Baslangiclar.Count - 1; i >= 0; i--)
        {
            CuzBaslangic b = Baslangiclar[i];
            if (b.SureNo < sureNo || (b.SureNo == sureNo && b.AyetNo <= ayetNo))
                return b.CuzNo;
        }
        return 1;
    }

    /// <summary>
    /// Out-of-range numbers are clamped, so 0 gives part 1 and 31 gives part 30.
    /// </summary>
    public static CuzBaslangic Baslangici(int cuzNo)
        => Baslangiclar[Math.Clamp(cuzNo, 1, CuzSayisi) - 1];

    public static readonly IReadOnlyList<CuzBaslangic> Baslangiclar =
    [
        new(1, 1, 1),
        new(2, 2, 142),
        new(3, 2, 253),
        new(4, 3, 93),
        new(5, 4, 24),
        new(6, 4, 148),
        new(7, 5, 82),
        new(8, 6, 111),
        new(9, 7, 88),
        new(10, 8, 41),
        new(11, 9, 93),
        new(12, 11, 6),
        new(13, 12, 53),
        new(14, 15, 1),
        new(15, 17, 1),
        new(16, 18, 75),
        new(17, 21, 1),
        new(18, 23, 1),
        new(19, 25, 21),
        new(20, 27, 56),
        new(21, 29, 46),
        new(22, 33, 31),
        new(23, 36, 28),
        new(24, 39, 32),
        new(25, 41, 47),
        new(26, 46, 1),
        new(27, 51, 31),
        new(28, 58, 1),
        new(29, 67, 1),
        new(30, 78, 1),
    ];
}

public readonly record struct CuzBaslangic(int CuzNo, int SureNo, int AyetNo);
