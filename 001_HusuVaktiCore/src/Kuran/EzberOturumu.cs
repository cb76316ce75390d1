/*
 * Holds the current position in a memorisation sequence and moves it forward one step per Ilerle
 * call, checking a sleep timer first. Indeks starts at -1, so the first call yields step 0. At the
 * last step the index stops moving, so a finished session keeps returning Bitti.
 */
namespace HusuVakti.Core.Kuran;

/// <summary>Ezber sırasının adım adım ilerleticisi — UI zamanlayıcısı bunu çağırır; her adımda uyku zamanlayıcısına bakarak çal / bitti / dur kararını verir.</summary>
public sealed class EzberOturumu
{
    public EzberOturumu(EzberSirasi sira)
    {
        ArgumentNullException.ThrowIfNull(sira);
        Sira = sira;
    }

    public EzberSirasi Sira { get; }
    public int Indeks { get; private set; } = -1;

    public EzberAdimi? Gecerli => Sira.Adim(Indeks);
    /// <summary>
    /// This is 0 before the first step; after that it is the 1-based step number.
    /// </summary>
    public int AdimNo => Indeks >= 0 ? Math.Min(Indeks + 1, Sira.ToplamAdim) : 0;

    /// <summary>Bir sonraki adımı hesaplar — önce uyku zamanlayıcısının durma zamanı gelip gelmediğine bakılır; sıra bittiyse <see cref="EzberKarari.Bitti"/>.</summary>
    public EzberIlerlemeSonucu Ilerle(UykuZamanlayici uyku, DateTimeOffset simdi)
    {
        ArgumentNullException.ThrowIfNull(uyku);

        // When the timer says to stop, Iptal is called and the index stays where it is, so a later
        // call continues from the next unplayed step.
        if (uyku.DurmaliMi(simdi))
        {
            uyku.Iptal();
            return new EzberIlerlemeSonucu(EzberKarari.UykuDurdu, null, false);
        }

        var sonraki = Sira.Sonraki(Indeks);
        if (sonraki is null)
            return new EzberIlerlemeSonucu(EzberKarari.Bitti, null, uyku.SureBittiBildir());

        Indeks++;
        return new EzberIlerlemeSonucu(EzberKarari.Cal, sonraki, false);
    }
}

public readonly record struct EzberIlerlemeSonucu(EzberKarari Karar, EzberAdimi? Adim, bool UykuTamamlandi);

public enum EzberKarari
{
    /// <summary>Çalınacak yeni bir adım var — <c>Adim</c> bunu taşır.</summary>
    Cal,

    /// <summary>Hedef pasaj tüm kip/tekrar/susma adımlarıyla bitti.</summary>
    Bitti,

    /// <summary>Uyku zamanlayıcısı süre dolmasıyla durduruldu.</summary>
    UykuDurdu,
}
