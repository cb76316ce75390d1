/*
 * Downloads verse audio for a list of string keys, one key at a time. Before each key it checks
 * for cancellation and applies the connection rule. It stops on cancellation, on a blocked
 * connection or after a run of consecutive failures. Every stop returns the counters plus the keys
 * not yet attempted, so that list can be passed to a later call to resume. Progress is reported
 * after every key, and network and file work stay behind the injected downloader and connection
 * callback.
 */
namespace HusuVakti.Core.Kuran;

/// <summary>İndirme sonucu — durum + sayaçlar + kalanlar.</summary>
/// <param name="Durum">Sonlandırıcı durum.</param>
/// <param name="Tamamlanan">Başarıyla indirilen sayısı.</param>
/// <param name="Hatali">Hatalı sayısı.</param>
/// <param name="Kalan">Devam edilebilsin diye kalan anahtarlar.</param>
public sealed record IndirmeSonucu(
    IndirmeDurumu Durum, int Tamamlanan, int Hatali, IReadOnlyList<string> Kalan);

/// <summary>UI ilerleme bildirimi.</summary>
public sealed record IndirmeIlerlemesi(int Tamamlanan, int Hatali, int Toplam);

/// <summary>Toplam sesli Kur'an indirme yürütücüsü — oynatmadan bağımsız
/// koşar, kopmaya/baştan başlamaya dayanıklı (kaldığı yerden devam için
/// durumu döndürür). Yan etki (ağ/dosya) enjekte edilen soyutlamaların
/// arkasında.</summary>
public sealed class ToplamIndirmeYurutucu
{
    private readonly int _enCokArdisikHata;

    /// <param name="enCokArdisikHata">Bu kadar arka arkaya hata çalışmayı
    /// sonlandırır; en az 1'dir.</param>
    public ToplamIndirmeYurutucu(int enCokArdisikHata = 5)
    {
        // Zero or negative values become 1, so with them the first failed download ends the run.
        _enCokArdisikHata = Math.Max(1, enCokArdisikHata);
    }
    /// <param name="baglanti">Bağlantı türü sağlayıcı; her anahtardan önce
    /// sorgulanır, yalnız Wi-Fi kuralı buna göre uygulanır.</param>
    public async Task<IndirmeSonucu> CalistirAsync(
        IReadOnlyList<string> anahtarlar,
        IAyetIndirici indirici,
        Func<BaglantiTuru> baglanti,
        bool yalnizWifi,
        IProgress<IndirmeIlerlemesi>? ilerleme,
        CancellationToken ct)
    {
        var tamam = 0;
        var hatali = 0;
        var ardisik = 0;
        var toplam = anahtarlar.Count;

        for (var i = 0; i < toplam; i++)
        {
            if (ct.IsCancellationRequested) return Sonuc(IndirmeDurumu.Iptal, i, anahtarlar, tamam, hatali);

            if (!IndirmePlani.IzinVarMi(baglanti(), yalnizWifi))
                return Sonuc(IndirmeDurumu.BaglantiEngeli, i, anahtarlar, tamam, hatali);

            // A key that cannot be parsed counts as failed but leaves the consecutive counter
            // alone, so unparseable keys by themselves never reach the error threshold.
            if (!IndirmePlani.AnahtarCoz(anahtarlar[i], out var sure, out var ayet))
            {
                hatali++;
                ilerleme?.Report(new IndirmeIlerlemesi(tamam, hatali, toplam));
                continue;
            }

            try
            {
                await indirici.IndirAsync(sure, ayet, ct).ConfigureAwait(false);
                tamam++;
                ardisik = 0;
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                return Sonuc(IndirmeDurumu.Iptal, i, anahtarlar, tamam, hatali);
            }
            catch (Exception)
            {
                hatali++;
                // Only a successful download resets the counter. Example with a limit of 5:
                // failures at indexes 3 to 7 bring the counter to 5 at index 7, and the remaining
                // list then starts at index 8.
                if (++ardisik >= _enCokArdisikHata)
                {
                    ilerleme?.Report(new IndirmeIlerlemesi(tamam, hatali, toplam));
                    return Sonuc(IndirmeDurumu.HataEsigi, i + 1, anahtarlar, tamam, hatali);
                }
            }

            ilerleme?.Report(new IndirmeIlerlemesi(tamam, hatali, toplam));
        }

        return new IndirmeSonucu(IndirmeDurumu.Tamam, tamam, hatali, Array.Empty<string>());
    }

    private static IndirmeSonucu Sonuc(IndirmeDurumu durum, int sira, IReadOnlyList<string> anahtarlar, int tamam, int hatali)
        => new(durum, tamam, hatali, anahtarlar.Skip(sira).ToList());
}
