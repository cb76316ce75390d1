/*
 * Keeps per-sura reading counts, completed full readings (hatim) and memorisation progress in one
 * TakipVerisi loaded from takip.json, and writes it back after each change. The constructor loads
 * the data and syncs it once with the read-cüz store and with the memorisation notebook held in
 * Preferences. It then subscribes to the progress service's verse, page and change events. Verse
 * and page events count a sura as read only when its last verse is reached, using a verse-count
 * table that SureleriBildir fills or that is loaded lazily. Shared state is touched under _kilit,
 * and Degisti is raised after the lock is released.
 */
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Kuran;
using HusuVakti.Core.Kuran.Takip;

namespace HusuVakti.App.Services;

/// <summary>Kur'an okuma takibi — durum + kalıcılık, arayüzden bağımsız.</summary>
public sealed class TakipServisi
{
    private const string EzberDefterAnahtari = "kuran.ezber.defter";

    private readonly IClock _clock;
    private readonly object _kilit = new();
    private readonly KuranIlerlemeDeposu _cuzDeposu;
    private readonly KuranSaglayiciFabrikasi _kuran;
    private readonly JsonTakipDeposu _depo;
    private readonly TakipVerisi _veri;
    private readonly OkumaTakibi _okuma;
    private readonly HatimTakibi _hatim;
    private readonly EzberTakibi _ezber;
    private EzberDefteri _defter = new();
    /// <summary>
    /// Indexed directly by sura number 1–114, so the array has 115 slots and slot 0 stays unused;
    /// it is null until a sura list has been loaded.
    /// </summary>
    private int[]? _ayetSayilari;
    private IReadOnlyDictionary<int, string> _adlar = new Dictionary<int, string>();

    /// <summary>Uygulama süresince tek örnek — arayüz sayfaları buradan okur.</summary>
    public static TakipServisi? Ornek { get; private set; }

    public TakipServisi(
        IClock clock,
        KuranIlerlemeServisi ilerleme,
        KuranIlerlemeDeposu cuzDeposu,
        KuranSaglayiciFabrikasi kuran)
    {
        _clock = clock;
        _cuzDeposu = cuzDeposu;
        _kuran = kuran;

        var yol = Path.Combine(FileSystem.AppDataDirectory, "takip.json");
        _depo = new JsonTakipDeposu(yol);
        _veri = _depo.Yukle();
        _okuma = new OkumaTakibi(_veri);
        _hatim = new HatimTakibi(_veri);
        _ezber = new EzberTakibi(_veri);

        // Read before Yeni is cleared, so both syncs below know whether this is the first launch
        // with freshly created data.
        var ilkAcilis = _veri.Yeni;
        _defter = DefteriOku();
        // Okunan cüzler ve ezber defteri takip verisine eşitlenir.
        var degisti = _hatim.Esitle(_cuzDeposu.OkunanCuzler(), Bugun, ilkAcilis)
                      | _ezber.Esitle(_defter, Bugun, ilkAcilis);
        // The non-short-circuit | above makes both Esitle calls run even when the first reports a
        // change, and one save covers either change.
        _veri.Yeni = false;
        if (degisti) KaydetGuvenli();

        // The returned tasks are discarded; each async handler catches and logs its own
        // exceptions.
        ilerleme.AyetBildirildi += (sure, ayet) => _ = AyetBildirAsync(sure, ayet);
        ilerleme.SayfaBildirildi += sayfa => _ = SayfaBildirAsync(sayfa);
        ilerleme.Degisti += HatimiEsitle;

        // Assigned last, so Ornek points only to a fully built instance.
        Ornek = this;
    }

    /// <summary>Takip verisi (okuma, ezber, hatim) değişince tetiklenir.</summary>
    public event Action? Degisti;

    private DateOnly Bugun => DateOnly.FromDateTime(_clock.LocalNow.DateTime);

    // ── Sorgular ──

    public int OkumaSayisi(int sureNo)
    {
        lock (_kilit) return _okuma.Sayi(sureNo);
    }

    public int EzberAyetSayisi(int sureNo)
    {
        lock (_kilit) return _defter.Sureden(sureNo).Count;
    }

    public int AyetSayisi(int sureNo)
    {
        var sayilar = _ayetSayilari;
        // Yields 0 before the table is loaded or for a number outside 1–114, e.g. AyetSayisi(115)
        // returns 0 without indexing the array.
        return sayilar != null && sureNo is >= 1 and <= SureGezinme.SureSayisi ? sayilar[sureNo] : 0;
    }

    public string? SureAdi(int sureNo) => _adlar.TryGetValue(sureNo, out var ad) ? ad : null;

    /// <summary>Okuyucu sure listesini bir kez yükleyince çağırır — tablodaki satırlar buradan.</summary>
    public void SureleriBildir(IReadOnlyList<Sure> sureler)
    {
        // Fresh collections are built and then swapped in with single reference assignments, so a
        // reader sees either the old table or the complete new one.
        var sayilar = new int[SureGezinme.SureSayisi + 1];
        var adlar = new Dictionary<int, string>();
        foreach (var sure in sureler)
        {
            if (sure.No is >= 1 and <= SureGezinme.SureSayisi)
            {
                sayilar[sure.No] = sure.AyetSayisi;
                adlar[sure.No] = sure.TurkceAd;
            }
        }
        _ayetSayilari = sayilar;
        _adlar = adlar;
    }

    public void Tazele()
    {
        lock (_kilit)
        {
            _defter = DefteriOku();
            // The same non-short-circuit | runs both the memorisation and the hatim sync, and a
            // single save follows if either changed anything.
            if (_ezber.Esitle(_defter, Bugun, false)
                | _hatim.Esitle(_cuzDeposu.OkunanCuzler(), Bugun, false))
                KaydetGuvenli();
        }
    }

    /// <summary>Tamamlanan hatim sayısı, devam eden son hatim ve tüm hatimlerin kopyaları.</summary>
    public (int Sayi, HatimKaydi? Son, IReadOnlyList<HatimKaydi> Hepsi) HatimDurumu()
    {
        lock (_kilit)
        {
            // Each record is copied so callers cannot alter the records held by _hatim; Son is the
            // last copy whose Tamam is false.
            var hepsi = _hatim.Kayitlar.Select(h => new HatimKaydi { No = h.No, Baslangic = h.Baslangic, Bitis = h.Bitis }).ToList();
            var son = hepsi.LastOrDefault(h => !h.Tamam);
            return (_hatim.TamamlananSayi, son, hepsi);
        }
    }

    /// <summary>30 cüzün hepsi okunmuşsa yeni hatim başlatılabilir.</summary>
    public bool YeniHatimYapilabilir()
        => _cuzDeposu.OkunanCuzler().Count == CuzHesaplayici.CuzSayisi;

    public IReadOnlyList<TakipSatiri> Tablo()
    {
        lock (_kilit)
            return TakipTablosu.Olustur(_veri, AyetSayisi, s => _defter.Sureden(s).Count);
    }

    // ── Kaynaklardan gelen değişiklikler ──

    public void EzberDefteriDegisti()
    {
        try
        {
            lock (_kilit)
            {
                _defter = DefteriOku();
                if (_ezber.Esitle(_defter, Bugun, false))
                    KaydetGuvenli();
            }
            // Raised after the lock is released, whether or not the sync changed anything.
            Degisti?.Invoke();
        }
        catch (Exception ex)
        {
            Gunluk.Hata("takip", ex, "ezber defteri");
        }
    }

    public void EzberTurTamamlandi(int sureNo)
    {
        try
        {
            lock (_kilit)
                if (_ezber.TekrarKaydet(sureNo, Bugun)) KaydetGuvenli();
            Degisti?.Invoke();
        }
        catch (Exception ex)
        {
            Gunluk.Hata("takip", ex, "ezber turu");
        }
    }

    private void HatimiEsitle()
    {
        try
        {
            lock (_kilit)
                if (_hatim.Esitle(_cuzDeposu.OkunanCuzler(), Bugun, false)) KaydetGuvenli();
            Degisti?.Invoke();
        }
        catch (Exception ex)
        {
            Gunluk.Hata("takip", ex, "hatim");
        }
    }

    private async Task AyetBildirAsync(int sureNo, int ayetNo)
    {
        try
        {
            var sayilar = await AyetSayilariAsync();
            // Bir suredeki son ayet = okundu kabul edilir.
            if (sureNo is < 1 or > SureGezinme.SureSayisi || ayetNo != sayilar[sureNo])
                return;
            OkumaKaydet(sureNo, OkumaKaynagi.Ayet);
        }
        catch (Exception ex)
        {
            Gunluk.Hata("takip", ex, "âyet");
        }
    }

    private async Task SayfaBildirAsync(int sayfaNo)
    {
        try
        {
            var sayilar = await AyetSayilariAsync();
            var saglayici = await _kuran.GetAsync();
            var ayetler = await saglayici.SayfaAyetleriAsync(sayfaNo);
            var konumlar = ayetler.Select(a => new AyetKonumu(a.SureNo, a.AyetNo)).ToList();
            // The lookup guards the array index and returns 0 outside 1–114; each sura the helper
            // reports as finished on this page is recorded as read from the mushaf.
            foreach (var sureNo in OkumaTakibi.SayfadaBitenSureler(
                         konumlar, s => s is >= 1 and <= SureGezinme.SureSayisi ? sayilar[s] : 0))
                OkumaKaydet(sureNo, OkumaKaynagi.Sayfa);
        }
        catch (Exception ex)
        {
            Gunluk.Hata("takip", ex, "sayfa");
        }
    }

    private void OkumaKaydet(int sureNo, OkumaKaynagi kaynak)
    {
        lock (_kilit)
            if (_okuma.Kaydet(sureNo, kaynak, _clock.LocalNow))
                KaydetGuvenli();
        // Raised whether or not Kaydet reported a change.
        Degisti?.Invoke();
    }

    // ── Altyapı ──

    private async Task<int[]> AyetSayilariAsync()
    {
        // Returns the cached table once any path has filled it; otherwise it loads the sura list
        // from the provider.
        var mevcut = _ayetSayilari;
        if (mevcut != null)
            return mevcut;

        var saglayici = await _kuran.GetAsync();
        var sureler = await saglayici.SureleriGetirAsync();
        var sayilar = new int[SureGezinme.SureSayisi + 1];
        var adlar = new Dictionary<int, string>();
        foreach (var sure in sureler)
        {
            if (sure.No is >= 1 and <= SureGezinme.SureSayisi)
            {
                sayilar[sure.No] = sure.AyetSayisi;
                adlar[sure.No] = sure.TurkceAd;
            }
        }
        _ayetSayilari = sayilar;
        // Names set by SureleriBildir take precedence; only an empty name map is replaced here.
        if (_adlar.Count == 0)
            _adlar = adlar;
        return sayilar;
    }

    private static EzberDefteri DefteriOku()
        => EzberDefteri.Yukle(Preferences.Default.Get(EzberDefterAnahtari, ""));

    /// <summary>
    /// Only I/O and permission failures are logged and swallowed here; any other exception reaches
    /// the caller.
    /// </summary>
    private void KaydetGuvenli()
    {
        try
        {
            _depo.Kaydet(_veri);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Gunluk.Hata("takip", ex, "kaydedilemedi");
        }
    }
}
