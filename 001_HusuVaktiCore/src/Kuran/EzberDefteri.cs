/*
 * Keeps the set of memorised verses as sura/verse pairs, changed one verse at a time or over an
 * inclusive range, and turns it into a sorted JSON array of [sura, verse] pairs and back. Sura
 * numbers must be 1 to 114 and verse numbers at least 1. Toggling and loading enforce this, while
 * lookups accept any value and simply find nothing.
 */
using System.Text.Json;

namespace HusuVakti.Core.Kuran;

/// <summary>Hangi ayetlerin ezberlendiği — sûre-no × ayet-no kümesi, elle veya aralık işaretlenerek doldurulur.</summary>
public sealed class EzberDefteri
{
    /// <summary>
    /// A set, so each verse is stored at most once and a duplicate entry on load has no effect.
    /// </summary>
    private readonly HashSet<AyetKonumu> _kayitlar = [];

    public int Sayi => _kayitlar.Count;

    public bool Var(int sureNo, int ayetNo) => _kayitlar.Contains(new AyetKonumu(sureNo, ayetNo));

    /// <summary>Tek bir ayetin ezberlendi durumunu tersine çevirir; ezberlendiyse <c>true</c>, kaldırıldıysa <c>false</c> döner.</summary>
    public bool Degistir(int sureNo, int ayetNo)
    {
        if (sureNo is < 1 or > SureGezinme.SureSayisi || ayetNo < 1) return false;
        var anahtar = new AyetKonumu(sureNo, ayetNo);
        // Remove reports whether the verse was present, so one call both tests and clears it.
        if (_kayitlar.Remove(anahtar)) return false;
        _kayitlar.Add(anahtar);
        return true;
    }

    public IReadOnlyList<int> Sureden(int sureNo) =>
        [.. _kayitlar.Where(k => k.SureNo == sureNo).Select(k => k.AyetNo).OrderBy(a => a)];

    /// <summary>Verilen aralık (dâhil) tamamen ezberlenmiş mi — en azından bir ayet varsa.</summary>
    public bool AralikTamam(int sureNo, int bas, int bit) =>
        bas >= 1 && bit >= bas && Enumerable.Range(bas, bit - bas + 1).All(a => Var(sureNo, a));

    /// <summary>Verilen aralığın tamamını aynı yöne toplu ayarlar; değişen ayet sayısını döner.</summary>
    public int AralikAyarla(int sureNo, int bas, int bit, bool ezberlendi)
    {
        if (sureNo is < 1 or > SureGezinme.SureSayisi || bas < 1 || bit < bas) return 0;
        var degisen = 0;
        for (var a = bas; a <= bit; a++)
        {
            // Only verses in the opposite state are toggled, so marking an already marked range
            // again returns 0.
            if (Var(sureNo, a) == ezberlendi) continue;
            Degistir(sureNo, a);
            degisen++;
        }
        return degisen;
    }

    /// <summary>Ayet numaralarını "1-3, 9-12" biçiminde toplu gösterir (boş sûrede boş metin).</summary>
    public string Ozet(int sureNo)
    {
        var liste = Sureden(sureNo);
        var parcalar = new List<string>();
        var i = 0;
        while (i < liste.Count)
        {
            var son = i;
            while (son + 1 < liste.Count && liste[son + 1] == liste[son] + 1) son++;
            parcalar.Add(son > i ? $"{liste[i]}–{liste[son]}" : liste[i].ToString());
            i = son + 1;
        }
        return string.Join(", ", parcalar);
    }

    public string Serilestir()
    {
        // Sorting gives the same output for the same set, whatever the hash order.
        var diziler = _kayitlar.OrderBy(k => k.SureNo).ThenBy(k => k.AyetNo)
            .Select(k => new[] { k.SureNo, k.AyetNo });
        return JsonSerializer.Serialize(diziler);
    }

    public static EzberDefteri Yukle(string json)
    {
        var defter = new EzberDefteri();
        if (string.IsNullOrWhiteSpace(json)) return defter;
        try
        {
            var diziler = JsonSerializer.Deserialize<int[][]>(json) ?? [];
            foreach (var d in diziler)
            {
                // Skips entries that are null or do not hold exactly two numbers.
                if (d is not [{ } sure, { } ayet]) continue;
                if (sure is < 1 or > SureGezinme.SureSayisi || ayet < 1) continue;
                defter._kayitlar.Add(new AyetKonumu(sure, ayet));
            }
        }
        catch (JsonException)
        {
            return new EzberDefteri(); // bozuk veri — sessizce sıfırdan başla, uygulama açılmaya devam etsin
        }
        return defter;
    }
}
