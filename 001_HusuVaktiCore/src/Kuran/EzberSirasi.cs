/*
 * Expands a verse list and a repeat count into a flat sequence of reading steps, indexed from 0 to
 * ToplamAdim-1. Adim computes the verse and repeat number from the index for either mode. It adds
 * a pause only when the verse changes, and Adimlar and Sonraki both go through it.
 */
namespace HusuVakti.Core.Kuran;

public enum EzberKipi
{
    /// <summary>Aynı ayet hedef tekrar sayısına varana dek yan yana okunur, sonra sıradaki ayete geçilir.</summary>
    HerAyet,

    /// <summary>Tüm ayetler dizilir, o dizi baştan sona okunur; sona gelince tekrar sayısı kadar baştan başlanır.</summary>
    Aralik,
}

/// <summary>Hedef pasajın, seçilen kipe göre düzleştirilmiş okuma sırası — indeks tabanlı (0..Toplam-1).</summary>
public sealed class EzberSirasi
{
    public const int EnCokTekrar = 99;

    private readonly AyetKonumu[] _ayetler;

    public EzberSirasi(IEnumerable<AyetKonumu> ayetler, int tekrar, EzberKipi kip, TimeSpan bekleme = default)
    {
        if (tekrar is < 1 or > EnCokTekrar)
            throw new ArgumentOutOfRangeException(nameof(tekrar), $"Tekrar 1–{EnCokTekrar} olmalı.");
        if (bekleme < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(bekleme), "Bekleme negatif olamaz.");

        // Copied into an array, so later changes to the caller's sequence cannot shift the
        // indices.
        _ayetler = [.. ayetler];
        Tekrar = tekrar;
        Kip = kip;
        Bekleme = bekleme;
    }

    public int Tekrar { get; }
    public EzberKipi Kip { get; }
    public TimeSpan Bekleme { get; }
    public int ToplamAdim => _ayetler.Length * Tekrar;

    /// <summary>Bir sûrenin verilen ayet aralığından (dâhil) sıra için ayet listesi kurar; geçersiz aralıkta boş liste döner.</summary>
    public static IReadOnlyList<AyetKonumu> Aralik(int sureNo, int baslangic, int bitis)
    {
        if (baslangic < 1 || bitis < baslangic) return [];
        return [.. Enumerable.Range(baslangic, bitis - baslangic + 1).Select(a => new AyetKonumu(sureNo, a))];
    }

    public EzberAdimi? Adim(int indeks)
    {
        // An empty verse list gives ToplamAdim 0, so every index returns null here, and the modulo
        // below never divides by zero.
        if (indeks < 0 || indeks >= ToplamAdim) return null;

        int ayetIndeksi, tekrarNo;
        if (Kip == EzberKipi.HerAyet)
        {
            // With 3 verses and Tekrar 2, index 3 gives verse index 1, repeat 2.
            ayetIndeksi = indeks / Tekrar;
            tekrarNo = indeks % Tekrar + 1;
        }
        else
        {
            // The same example gives verse index 0 in round 2, since each round walks through all
            // verses.
            ayetIndeksi = indeks % _ayetler.Length;
            tekrarNo = indeks / _ayetler.Length + 1;
        }

        var ayet = _ayetler[ayetIndeksi];
        // Ayetler arası susma: yalnız farklı bir ayete geçerken (her tekrar turunun başında da sayılır), aynı ayetin iki tekrarı arasında değil.
        var once = TimeSpan.Zero;
        // Step 0 never waits, and with a single verse no step waits, because the verse index never
        // changes.
        if (indeks > 0 && AyetIndeksi(indeks - 1) != ayetIndeksi)
            once = Bekleme;

        return new EzberAdimi(ayet.SureNo, ayet.AyetNo, tekrarNo, Tekrar, once);
    }

    private int AyetIndeksi(int indeks)
        => Kip == EzberKipi.HerAyet ? indeks / Tekrar : indeks % _ayetler.Length;

    public EzberAdimi? Sonraki(int mevcutIndeks) => Adim(mevcutIndeks + 1);

    public IEnumerable<EzberAdimi> Adimlar()
    {
        // Every index in range yields a step, so the null-forgiving access cannot fail.
        for (var i = 0; i < ToplamAdim; i++)
            yield return Adim(i)!.Value;
    }
}

public readonly record struct EzberAdimi(int SureNo, int AyetNo, int TekrarNo, int ToplamTekrar, TimeSpan OncesindeBekleme = default);
