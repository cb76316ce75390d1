/*
 * Holds the whole zikir.json state in memory: counters, their daily history, recitation sequences
 * and their progress. The state is loaded lazily through Veri. Every mutating method takes _kilit,
 * changes the data and calls KaydetPlanla, which restarts a one-shot timer. When the timer fires,
 * HemenKaydet copies the history back into the data and writes the file. C# lock is reentrant, so
 * code already holding _kilit can still read Veri and call KaydetPlanla, which take the same lock.
 */
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Zikir;

namespace HusuVakti.App.Services;

/// <summary>
/// Zikir/tesbih durumu — zikir.json dosyasını okuyan ve yazan tek servis.
/// Değişiklikler kısa bir gecikmeyle diske yazılır.
/// </summary>
public sealed class ZikirServisi
{
    private readonly IClock _saat;

    private readonly JsonZikirDeposu _depo;

    private ZikirDeposuVerisi? _veri;

    private ZikirGecmisi? _gecmis;

    private Timer? _zamanlayici;

    /// <summary>Veriye ve zamanlayıcıya erişimi korur.</summary>
    private readonly object _kilit = new();

    /// <summary><see cref="KaydetPlanla"/> ile son değişiklikten sonra diske
    /// yazmadan önce beklenen süre.</summary>
    private static readonly TimeSpan YazmaGecikmesi = TimeSpan.FromMilliseconds(800);

    public ZikirServisi(IClock saat)
    {
        _saat = saat;
        _depo = new JsonZikirDeposu(Path.Combine(FileSystem.AppDataDirectory, "zikir.json"));
    }

    public IClock Saat => _saat;

    /// <summary>zikir.json bir kez (ilk erişimde) okunur.</summary>
    private ZikirDeposuVerisi Veri
    {
        get
        {
            lock (_kilit)
            {
                // The history object is built at the same moment as the data, so whenever _veri is
                // set, _gecmis is set too.
                if (_veri is null)
                {
                    _veri = _depo.Yukle();
                    _gecmis = ZikirGecmisi.Icerden(_veri.Gecmis);
                }

                return _veri;
            }
        }
    }

    public ZikirGecmisi Gecmis
    {
        get
        {
            // Reading Veri forces the load that sets _gecmis.
            _ = Veri;
            return _gecmis!;
        }
    }

    public IReadOnlyList<Zikir> Zikirler() => [.. Veri.Zikirler.OrderBy(z => z.Sira)];

    /// <summary>Silinmiş bir id dolaşırsa null — çökme yok.</summary>
    public Zikir? ZikirBul(string? id) => id is null ? null : Veri.Zikirler.FirstOrDefault(z => z.Id == id);

    public Zikir ZikirEkle(
        string ad,
        int? hedef,
        int? duaId,
        KuranBagi? kuranBagi = null,
        string? kisiselNot = null)
    {
        lock (_kilit)
        {
            // New items go after the current highest Sira rather than at Count, so gaps left by
            // deletions stay. For orders 0, 1 and 4 the new item gets 5, and an empty list starts
            // at 0.
            int sira = Veri.Zikirler.Count == 0 ? 0 : Veri.Zikirler.Max(z => z.Sira) + 1;
            Zikir zikir = new(
                Zikir.YeniId(),
                ad,
                hedef,
                duaId,
                sira,
                _saat.UtcNow,
                null,
                kuranBagi,
                kisiselNot);
            Veri.Zikirler.Add(zikir);
            KaydetPlanla();
            return zikir;
        }
    }

    /// <summary>
    /// Satırları sırayla listenin sonuna ekler. Dönüş: eklenen zikir sayısı.
    /// </summary>
    public int TopluEkle(IReadOnlyList<ZikirSatiri> satirlar)
    {
        ArgumentNullException.ThrowIfNull(satirlar);
        lock (_kilit)
        {
            // Sira is computed once and then incremented per row: with a current highest of 2,
            // three rows get 3, 4 and 5. Bulk rows never carry a dua id.
            int sira = Veri.Zikirler.Count == 0 ? 0 : Veri.Zikirler.Max(z => z.Sira) + 1;
            DateTimeOffset simdi = _saat.UtcNow;
            List<Zikir> eklenen = new(satirlar.Count);
            foreach (ZikirSatiri s in satirlar)
            {
                eklenen.Add(new(
                    Zikir.YeniId(),
                    s.Ad,
                    s.Hedef,
                    null,
                    sira++,
                    simdi,
                    null,
                    s.KuranBagi));
            }

            // An empty input returns before touching the list or scheduling a write.
            if (eklenen.Count == 0)
            {
                return 0;
            }

            Veri.Zikirler.AddRange(eklenen);
            KaydetPlanla();
            return eklenen.Count;
        }
    }

    public Zikir? ZikirGuncelle(
        string id,
        string ad,
        int? hedef,
        int? duaId,
        KuranBagi? kuranBagi,
        string? kisiselNot)
    {
        lock (_kilit)
        {
            // An unknown id returns null with no change and no write.
            int idx = Veri.Zikirler.FindIndex(z => z.Id == id);
            if (idx < 0)
            {
                return null;
            }

            Zikir eski = Veri.Zikirler[idx];

            // Dua değişmediyse hazır anahtar korunur.
            string? hazirAnahtar = duaId == eski.DuaId ? eski.HazirAnahtar : null;

            // Id, Sira and the creation time are carried over from the old entry; only the
            // editable fields come from the arguments.
            Zikir yeni = new(
                eski.Id,
                ad,
                hedef,
                duaId,
                eski.Sira,
                eski.OlusturmaUtc,
                hazirAnahtar,
                kuranBagi,
                kisiselNot);
            Veri.Zikirler[idx] = yeni;
            KaydetPlanla();
            return yeni;
        }
    }

    /// <summary>
    /// Dönüş: bağlanan satır sayısı.
    /// </summary>
    public int BaglariEkle(IReadOnlyList<ZikirBagGuncellemesi> guncellemeler)
    {
        lock (_kilit)
        {
            int bagli = ZikirVeriIslemleri.BaglariEkle(Veri, guncellemeler);
            // A write is scheduled only when at least one row was linked.
            if (bagli > 0)
            {
                KaydetPlanla();
            }

            return bagli;
        }
    }

    public bool ZikirSil(string id)
    {
        lock (_kilit)
        {
            // Loads the data first so that _gecmis is set. The counter's history is dropped and a
            // write is scheduled even when no counter has that id.
            _ = Veri;
            _gecmis!.Sil(id);
            bool silindi = ZikirVeriIslemleri.ZikirSil(Veri, id);
            KaydetPlanla();
            return silindi;
        }
    }

    public string? AktifZikirId
    {
        get => Veri.AktifZikirId;
        set
        {
            lock (_kilit)
            {
                Veri.AktifZikirId = value;
                KaydetPlanla();
            }
        }
    }

    public ZikirSayaci SayacAl(Zikir zikir)
    {
        ZikirSayacDurumu? d = Veri.Sayaclar.GetValueOrDefault(zikir.Id);
        // Missing state means zero count and zero rounds. The catch replaces a stored record that
        // the constructor rejects with that same zero state.
        try
        {
            return new(zikir.Hedef, d?.HedefteDur ?? false, d?.Sayim ?? 0, d?.Tur ?? 0, 0);
        }
        catch (ArgumentOutOfRangeException)
        {
            // Elle düzenlenmiş/bozuk zikir.json: geçersiz kayıt çökertmesin.
            return new(zikir.Hedef, false, 0, 0, 0);
        }
    }

    public void SayacKaydet(string zikirId, ZikirSayaci sayac)
    {
        lock (_kilit)
        {
            // Overwrites the stored state for this id, keeping only Sayim, Tur and HedefteDur.
            Veri.Sayaclar[zikirId] = new() { Sayim = sayac.Sayim, Tur = sayac.Tur, HedefteDur = sayac.HedefteDur };
            KaydetPlanla();
        }
    }

    public DateOnly GunuEkle(string zikirId)
    {
        lock (_kilit)
        {
            // Gecmis.Ekle picks the day from the clock and returns it, so the caller can later
            // hand that same day to GundenDus.
            DateOnly gun = Gecmis.Ekle(zikirId, _saat);
            KaydetPlanla();
            return gun;
        }
    }

    public void GundenDus(string zikirId, DateOnly gun)
    {
        lock (_kilit)
        {
            Gecmis.Eksilt(zikirId, gun);
            KaydetPlanla();
        }
    }

    public long BugunToplam() => Gecmis.BugunToplam(_saat);

    public long Bugun(string zikirId) => Gecmis.Bugun(zikirId, _saat);

    public int Seri() => Gecmis.Seri(_saat);

    public IReadOnlyList<Tesbihat> Tesbihatlar() => [.. Veri.Tesbihatlar.OrderBy(t => t.Sira)];

    /// <summary>Silinmiş bir id dolaşırsa null — çökme yok.</summary>
    public Tesbihat? TesbihatBul(string? id) => id is null ? null : Veri.Tesbihatlar.FirstOrDefault(t => t.Id == id);

    /// <summary>
    /// id bulunursa yerinde güncellenir (sıra ve id korunur, kalıcı ilerleme
    /// silinir); yoksa sıranın sonuna yeni tesbihat eklenir.
    /// </summary>
    public Tesbihat TesbihatKaydet(string? id, string ad, IReadOnlyList<TesbihatAdimi> adimlar)
    {
        lock (_kilit)
        {
            // A null id always means a new sequence. A non-null id that matches nothing also falls
            // through to adding one, with a fresh id instead of the given one.
            int idx = id is null ? -1 : Veri.Tesbihatlar.FindIndex(t => t.Id == id);
            if (idx >= 0)
            {
                Tesbihat eski = Veri.Tesbihatlar[idx];
                Tesbihat guncel = new(
                    eski.Id,
                    ad,
                    adimlar,
                    eski.Sira,
                    HazirZikirIslemleri.DuzenlemedeAnahtar(eski, adimlar));
                Veri.Tesbihatlar[idx] = guncel;
                // The saved step index and count belong to the old step list, so they are dropped
                // and the next TesbihatSirasiAl starts at the first step.
                Veri.TesbihatIlerlemeleri.Remove(eski.Id);
                KaydetPlanla();
                return guncel;
            }

            // Same ordering rule as counters: after the highest Sira, or 0 when the list is empty.
            int yeniSira = Veri.Tesbihatlar.Count == 0 ? 0 : Veri.Tesbihatlar.Max(t => t.Sira) + 1;
            Tesbihat tesbihat = new(Tesbihat.YeniId(), ad, adimlar, yeniSira);
            Veri.Tesbihatlar.Add(tesbihat);
            KaydetPlanla();
            return tesbihat;
        }
    }

    public bool TesbihatSil(string id)
    {
        lock (_kilit)
        {
            // Unlike ZikirSil, no history is removed here, and a write is scheduled whether or not
            // anything was deleted.
            bool silindi = ZikirVeriIslemleri.TesbihatSil(Veri, id);
            KaydetPlanla();
            return silindi;
        }
    }

    /// <summary>Kayıtlı ilerleme yoksa ilk adım ve sıfır sayım.</summary>
    public TesbihatSirasi TesbihatSirasiAl(Tesbihat t)
    {
        TesbihatIlerlemesi? ilerleme = Veri.TesbihatIlerlemeleri.GetValueOrDefault(t.Id);
        return new(t.Adimlar, ilerleme?.AdimIndex ?? 0, ilerleme?.Sayim ?? 0);
    }

    public void TesbihatIlerlemeKaydet(string tesbihatId, TesbihatSirasi sira)
    {
        lock (_kilit)
        {
            Veri.TesbihatIlerlemeleri[tesbihatId] = new TesbihatIlerlemesi
            {
                AdimIndex = sira.AdimIndex,
                Sayim = sira.Sayim,
            };

            KaydetPlanla();
        }
    }

    /// <summary>
    /// Bu anahtarla eklenmiş bir hazır zikir var mı.
    /// </summary>
    public bool HazirZikirEklendi(string anahtar)
    {
        lock (_kilit)
        {
            return HazirZikirIslemleri.EklenmisZikir(Veri, anahtar) is not null;
        }
    }

    /// <summary>Bu anahtarla eklenmiş bir hazır tesbihat var mı.</summary>
    public bool HazirTesbihatEklendi(string anahtar)
    {
        lock (_kilit)
        {
            return HazirZikirIslemleri.EklenmisTesbihat(Veri, anahtar) is not null;
        }
    }

    public Zikir HazirZikirEkle(HazirZikir hazir)
    {
        lock (_kilit)
        {
            Zikir zikir = HazirZikirIslemleri.ZikirEkle(Veri, hazir, _saat.UtcNow);
            KaydetPlanla();
            return zikir;
        }
    }

    /// <summary>
    /// Hazır tesbihatı kullanıcının seçtiği adla ekler.
    /// </summary>
    public Tesbihat HazirTesbihatEkle(HazirTesbihat hazir, string? ad)
    {
        lock (_kilit)
        {
            Tesbihat t = HazirZikirIslemleri.TesbihatEkle(Veri, hazir, ad, _saat.UtcNow);
            KaydetPlanla();
            return t;
        }
    }

    /// <summary>
    /// Kaydı <see cref="YazmaGecikmesi"/> sonrasına erteler; her çağrı süreyi
    /// yeniden başlatır.
    /// </summary>
    public void KaydetPlanla()
    {
        lock (_kilit)
        {
            // The timer is created dormant, with infinite due time and period, on first use and is
            // reused afterwards.
            _zamanlayici ??= new Timer(_ => HemenKaydet(), null, Timeout.Infinite, Timeout.Infinite);
            // Each call pushes the single firing 800 ms ahead, so calls at 0 ms and 500 ms lead to
            // one write at about 1300 ms.
            _zamanlayici.Change(YazmaGecikmesi, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>Geçmişi veriye aktarır ve zikir.json dosyasını yazar.</summary>
    public void HemenKaydet()
    {
        lock (_kilit)
        {
            // Nothing was ever loaded, so there is nothing to write and the file is left as it is.
            if (_veri is null)
            {
                return;
            }

            try
            {
                // The history lives in a separate object while the service runs, so it is copied
                // into the data just before every write. Only I/O and access errors are caught and
                // logged.
                _veri.Gecmis = _gecmis!.Aktar();
                _depo.Kaydet(_veri);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Gunluk.Hata("zikir", ex, "yazılamadı");
            }
        }
    }
}
