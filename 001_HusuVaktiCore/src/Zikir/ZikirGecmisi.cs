/*
 * Keeps recitation counts per prayer id, with each prayer's counts held in a sorted map from local
 * calendar day to a positive count. Writes and day-based reads both resolve the current day
 * through GunAnahtari, so they always agree on which local date is "today". Aktar flattens the
 * data to yyyy-MM-dd string keys for storage, and Icerden rebuilds it while dropping anything that
 * would break the positive-count rule. Gunler is the single lookup point, and it creates a
 * prayer's map only when a write needs one.
 */
using System.Globalization;
using HusuVakti.Core.Abstractions;

namespace HusuVakti.Core.Zikir;

/// <summary>
/// Zikir başına çekim adedini yerel gün anahtarıyla saklayan servis. Günlük, haftalık ve aylık toplamlar
/// kayıttan türetilebilir (anahtar her zaman <b>yerel</b> günün tarihi).
/// </summary>
public sealed class ZikirGecmisi
{
    /// <summary>
    /// The outer key is the prayer id, compared case-sensitively by the default comparer. Inner
    /// maps only ever hold days whose count is above zero, so a missing day reads as zero.
    /// </summary>
    private readonly Dictionary<string, SortedDictionary<DateOnly, long>> _veri = new();

    /// <summary>Yerel takvim gününün anahtarını üretir.</summary>
    public static DateOnly GunAnahtari(IClock saat) => DateOnly.FromDateTime(saat.LocalNow.DateTime);

    /// <summary>Verilen zikrin bugünkü sayacını artırır ve günün anahtarını döndürür.</summary>
    public DateOnly Ekle(string zikirId, IClock saat, int adet = 1)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(zikirId);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(adet);

        var gun = GunAnahtari(saat);
        var gunler = Gunler(zikirId, olustur: true)!;
        // Adds onto any existing count for that day, so 33 and then 10 on the same day stores 43.
        // The returned key lets a caller undo that exact day through Eksilt even after midnight.
        gunler[gun] = gunler.GetValueOrDefault(gun) + adet;
        return gun;
    }

    /// <summary>Yanlış basılan çekimi geri alır. Günün sayacı sıfıra düşerse kaydı kaldırır.</summary>
    public void Eksilt(string zikirId, DateOnly gun, int adet = 1)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(adet);
        var gunler = Gunler(zikirId, olustur: false);
        // An unknown prayer or a day with no record is a no-op.
        if (gunler is null || !gunler.TryGetValue(gun, out var mevcut)) return;

        // Taking away more than is stored clamps at zero, so 5 minus 10 gives 0. A zero day is
        // then removed, which keeps every map holding only positive counts.
        var yeni = Math.Max(0L, mevcut - adet);
        if (yeni == 0) gunler.Remove(gun);
        else gunler[gun] = yeni;
    }

    public long Bugun(string zikirId, IClock saat)
    {
        var gunler = Gunler(zikirId, olustur: false);
        return gunler is null ? 0 : gunler.GetValueOrDefault(GunAnahtari(saat));
    }

    /// <summary>Bugün çekilen toplam — tüm zikirlerin günlük anahtarı aynı gün olduğu için filtre yok.</summary>
    public long BugunToplam(IClock saat)
    {
        var gun = GunAnahtari(saat);
        return _veri.Values.Sum(g => g.GetValueOrDefault(gun));
    }

    /// <summary>Bütün zamanların toplamı (belirli bir zikirin veya tümünün).</summary>
    public long TumZamanlar(string? zikirId = null)
    {
        if (zikirId is not null)
        {
            var gunler = Gunler(zikirId, olustur: false);
            return gunler is null ? 0 : gunler.Values.Sum();
        }
        return _veri.Values.Sum(g => g.Values.Sum());
    }

    /// <summary>Son 30 gün, bugün dahil, boş günler atlanmadan.</summary>
    public IReadOnlyList<ZikirGunToplami> Son30Gun(IClock saat, string? zikirId = null)
    {
        var bugun = GunAnahtari(saat);
        var sonuc = new List<ZikirGunToplami>(30);
        // Walks from 29 days ago up to today, so the list is oldest first and always has 30
        // entries, zero days included.
        for (var i = 29; i >= 0; i--)
        {
            var gun = bugun.AddDays(-i);
            sonuc.Add(new ZikirGunToplami(gun, GunToplami(gun, zikirId)));
        }
        return sonuc;
    }

    /// <summary>Bugünden geriye doğru ardışık zikir günü sayısı. Bugün henüz çekilmediyse dünden başlar.</summary>
    public int Seri(IClock saat)
    {
        var gun = GunAnahtari(saat);
        // With nothing recorded yet today, the streak still counts from yesterday. For example,
        // activity on the 10th, 11th and 12th with none yet on the 13th gives 3.
        if (GunToplami(gun, zikirId: null) == 0) gun = gun.AddDays(-1);
        var seri = 0;
        while (GunToplami(gun, zikirId: null) > 0)
        {
            seri++;
            // Stops at the earliest representable day, where AddDays(-1) would throw.
            if (gun == DateOnly.MinValue) break;
            gun = gun.AddDays(-1);
        }
        return seri;
    }

    public bool Sil(string zikirId) => _veri.Remove(zikirId);

    /// <summary>Saklanacak ham şekil.</summary>
    public Dictionary<string, Dictionary<string, long>> Aktar()
        => _veri.ToDictionary(z => z.Key,
            z => z.Value.ToDictionary(g => g.Key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), g => g.Value));

    /// <summary>Kayıttaki ham sözlükten oluşturur; bozuk gün anahtarı ya da pozitif olmayan sayaç sessizce atlanır.</summary>
    public static ZikirGecmisi Icerden(IDictionary<string, Dictionary<string, long>>? veri)
    {
        var g = new ZikirGecmisi();
        if (veri is null) return g;
        foreach (var (zikirId, gunler) in veri)
        {
            if (string.IsNullOrWhiteSpace(zikirId) || gunler is null) continue;
            foreach (var (anahtar, adet) in gunler)
            {
                // Drops non-positive counts and keys not in exact yyyy-MM-dd form. A prayer's map
                // is created only when at least one of its days survives.
                if (adet > 0 && DateOnly.TryParseExact(anahtar, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var gun))
                    g.Gunler(zikirId, olustur: true)![gun] = adet;
            }
        }
        return g;
    }

    private long GunToplami(DateOnly gun, string? zikirId)
    {
        if (zikirId is not null)
        {
            var gunler = Gunler(zikirId, olustur: false);
            return gunler is null ? 0 : gunler.GetValueOrDefault(gun);
        }
        // With no id, sums that day across every prayer.
        return _veri.Values.Sum(g => g.GetValueOrDefault(gun));
    }

    private SortedDictionary<DateOnly, long>? Gunler(string zikirId, bool olustur)
    {
        if (_veri.TryGetValue(zikirId, out var gunler)) return gunler;
        if (!olustur) return null;
        // Only writes create a map, so reads of unknown ids never leave empty entries behind.
        return _veri[zikirId] = new SortedDictionary<DateOnly, long>();
    }
}
