/*
 * Holds the religious-day calendar read from the cache JSON, sorted by Gregorian date. Oku parses
 * the text into DiniGun entries. On the first bad entry it rejects the whole file and returns the
 * empty Bos list with a message. Siradaki relies on the sort to find the first day not before the
 * clock's local date.
 */
using System.Globalization;
using System.Text.Json;
using HusuVakti.Core.Abstractions;

namespace HusuVakti.Core.DiniGunler;

/// <summary>Okunup çözümlenmiş takvim — saf veri, fırlatmaz.</summary>
public sealed class DiniGunListesi
{
    public static readonly DiniGunListesi Bos = new([]);

    public DiniGunListesi(IReadOnlyList<DiniGun> gunler, string? kaynak = null, string? indirmeTarihi = null)
    {
        // OrderBy is stable, so entries on the same date keep their input order; Siradaki depends
        // on this sort to take the first match.
        Gunler = gunler.OrderBy(g => g.Miladi).ToList();
        // Distinct years in ascending order, computed once for YilVarMi and callers.
        Yillar = Gunler.Select(g => g.Yil).Distinct().Order().ToList();
        Kaynak = kaynak;
        IndirmeTarihi = indirmeTarihi;
    }

    /// <summary>Miladi'ye göre sıralı.</summary>
    public IReadOnlyList<DiniGun> Gunler { get; }

    public IReadOnlyList<int> Yillar { get; }
    public string? Kaynak { get; }
    public string? IndirmeTarihi { get; }

    public bool YilVarMi(int yil) => Yillar.Contains(yil);

    public IReadOnlyList<DiniGun> YilinGunleri(int yil) =>
        Gunler.Where(g => g.Yil == yil).ToList();

    /// <summary>Bugün ya da bugünden sonraki; yoksa null.</summary>
    public SiradakiDiniGun? Siradaki(IClock clock)
    {
        var bugun = DateOnly.FromDateTime(clock.LocalNow.DateTime);
        var sonraki = Gunler.FirstOrDefault(g => g.Miladi >= bugun);
        // KalanGun is the difference of day numbers: today the 10th and the next day on the 13th
        // gives 3, and a day dated today gives 0.
        return sonraki is null ? null : new SiradakiDiniGun(sonraki, sonraki.Miladi.DayNumber - bugun.DayNumber);
    }

    /// <summary>Önbellek dosyasını okur; fırlatmaz — bozuk dosyada hata iletisiyle birlikte
    /// <see cref="Bos"/> döner.</summary>
    public static DiniGunOkumaSonucu Oku(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new(Bos, """dini-gunler.json boş ya da okunamadı""");
        }
        try
        {
            using var belge = JsonDocument.Parse(json);
            var kok = belge.RootElement;
            if (!kok.TryGetProperty("gunler", out var gunlerEl) || gunlerEl.ValueKind != JsonValueKind.Array)
            {
                return new(Bos, """dini-gunler.json: 'gunler' dizisi yok""");
            }

            var gunler = new List<DiniGun>();
            foreach (var el in gunlerEl.EnumerateArray())
            {
                // A missing key makes GetProperty throw KeyNotFoundException and a non-string
                // value makes GetString throw InvalidOperationException, both ending in the catch
                // below. A JSON null reaches TryParseExact as null and fails as an invalid date.
                var miladi = el.GetProperty("miladi").GetString()!;
                if (!DateOnly.TryParseExact(miladi, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var tarih))
                {
                    return new(Bos, $"dini-gunler.json: geçersiz tarih '{miladi}'");
                }
                var ad = el.GetProperty("ad").GetString();
                if (string.IsNullOrWhiteSpace(ad))
                {
                    return new(Bos, "dini-gunler.json: boş gün adı");
                }
                // hicri and haftaGunu are optional and fall back to an empty string; yil must be a
                // JSON number that fits an int.
                gunler.Add(new DiniGun(
                    Yil: el.GetProperty("yil").GetInt32(),
                    Ad: ad,
                    Miladi: tarih,
                    Hicri: el.TryGetProperty("hicri", out var hj) ? hj.GetString() ?? "" : "",
                    HaftaGunu: el.TryGetProperty("haftaGunu", out var hg) ? hg.GetString() ?? "" : ""));
            }
            return new(new DiniGunListesi(gunler, MetinVeyaNull(kok, "kaynak"), MetinVeyaNull(kok, "indirmeTarihi")), null);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException
            or InvalidOperationException or FormatException)
        {
            return new(Bos, $"dini-gunler.json bozuk: {ex.Message}");
        }
    }

    /// <summary>
    /// kaynak and indirmeTarihi are kept only when they are JSON strings; any other type, or a
    /// missing key, leaves them null.
    /// </summary>
    private static string? MetinVeyaNull(JsonElement kok, string ad) =>
        kok.TryGetProperty(ad, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
}

public sealed record DiniGunOkumaSonucu(DiniGunListesi Liste, string? Hata)
{
    public bool Basarili => Hata is null;
}
