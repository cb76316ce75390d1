/*
 * Shows prayer times for the stored location, along with reading-progress and dhikr cards.
 * VerileriYukleAsync fetches today's times and the next day's imsak, then fills the shared fields
 * that SayacTik reads. A one-second timer, started in OnAppearing only once a location exists and
 * stopped in OnDisappearing, drives SayacTik. Each tick recomputes the countdown, the warning
 * level and the row styles, and starts a reload when the location's date changes or when
 * device-calculated times are due for another API attempt. The _yukleniyor and _bekleyenKonum
 * fields ensure only one load runs at a time and keep only the latest location requested during
 * it.
 */
using HusuVakti.App.Controls;
using HusuVakti.App.Models;
using HusuVakti.App.Services;
using HusuVakti.App.WinUI;
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Kuran;
using HusuVakti.Core.Models;
using HusuVakti.Core.Vakitler;
using HusuVakti.Core.Zikir;

namespace HusuVakti.App.Pages;

/// <summary>
/// Mini Görünüm — paylaşılan konum deposu ve vakit sağlayıcısı üzerinden günün vakitlerini,
/// geri sayımı, vird ve zikir kartlarını gösterir. Geri sayım saniyede bir tazelenir.
/// </summary>
public partial class MiniSayfa : ContentPage
{
    /// <summary>
    /// Read once from application resources in the constructor and reused on every tick to colour
    /// the countdown by warning level.
    /// </summary>
    private readonly Color _gold, _goldLight, _goldDark, _muted, _amber, _kizilMat;
    private readonly KonumDeposu _konumDeposu;
    private readonly ApiVakitSaglayici _vakitSaglayici;
    private readonly IClock _clock;
    private readonly HadisServisiFabrikasi _hadisFabrika;
    private readonly DuaServisiFabrikasi _duaFabrika;
    private readonly KuranSaglayiciFabrikasi _kuranFabrika;

    // İlerleme ve zikir kartları için paylaşılan servis örnekleri.
    private readonly KuranIlerlemeServisi _ilerleme;
    private readonly ZikirServisi _zikirServisi;

    // Zikir kartı her tikte değil, beş tikte bir tazelenir.
    private int _kartTikSayisi;

    // MAUI'nin kendi sayacı; Interval 1 sn, Tick arayüz iş parçacığında.
    private readonly IDispatcherTimer _sayac;
    /// <summary>
    /// SayacTik finds rows with First by prayer type, so every type that VakitDurumHesaplayici
    /// returns must appear here or First throws.
    /// </summary>
    private readonly (VakitTuru Tur, Grid Satir, Label Saat)[] _satirlar;

    private SeciliKonum? _konum;
    private GunlukVakitler? _bugun;
    /// <summary>
    /// Used once the countdown passes the last prayer of the day and the next target is tomorrow's
    /// imsak.
    /// </summary>
    private TimeOnly _ertesiImsak;
    /// <summary>
    /// The date, in the location's time zone, for which _bugun was loaded; each tick compares it
    /// with the current date to detect a new day.
    /// </summary>
    private DateOnly _yuklenenGun;
    private bool _yukleniyor;
    /// <summary>
    /// True when the provider returned device-calculated times instead of API data; while set,
    /// SayacTik periodically retries the API.
    /// </summary>
    private bool _yerelHesap;

    // Yerel hesaptayken API'yi yeniden denemek için en son yüklemenin damgası.
    private DateTimeOffset _sonYukleme;

    // Yükleme sürerken istenen son konum; yükleme bitince bu konum yüklenir.
    private SeciliKonum? _bekleyenKonum;

    // Günlük içerik (ayet/hadis/dua) ilk açılışta bir kez istenir.
    private bool _gunlukYuklendi;
    private (int, int)? _gununAyeti;
    private int? _gununHadisiId;
    private int? _gununDuasiId;

    /// <summary>
    /// Stays the local zone until the first successful load and is replaced only after a load
    /// succeeds.
    /// </summary>
    private TimeZoneInfo _dilim = TimeZoneInfo.Local;

    public MiniSayfa(KonumDeposu konumDeposu, ApiVakitSaglayici vakitSaglayici, IClock clock, HadisServisiFabrikasi hadisFabrika, DuaServisiFabrikasi duaFabrika, KuranSaglayiciFabrikasi kuranFabrika, KuranIlerlemeServisi ilerleme, ZikirServisi zikirServisi)
    {
        InitializeComponent();
        _konumDeposu = konumDeposu;
        _vakitSaglayici = vakitSaglayici;
        _clock = clock;
        _hadisFabrika = hadisFabrika;
        _duaFabrika = duaFabrika;
        _kuranFabrika = kuranFabrika;
        _ilerleme = ilerleme;
        _zikirServisi = zikirServisi;

        var kaynaklar = Application.Current!.Resources;
        _gold = (Color)kaynaklar["BrandGold"];
        _goldLight = (Color)kaynaklar["BrandGoldLight"];
        _goldDark = (Color)kaynaklar["BrandGoldDark"];
        _muted = (Color)kaynaklar["BrandMuted"];
        _amber = (Color)kaynaklar["BrandAmber"];
        _kizilMat = (Color)kaynaklar["BrandRedSoft"];

        _satirlar =
        [
            (VakitTuru.Imsak, MiniImsakSatir, MiniImsakSaat),
            (VakitTuru.Gunes, MiniGunesSatir, MiniGunesSaat),
            (VakitTuru.Ogle, MiniOgleSatir, MiniOgleSaat),
            (VakitTuru.Ikindi, MiniIkindiSatir, MiniIkindiSaat),
            (VakitTuru.Aksam, MiniAksamSatir, MiniAksamSaat),
            (VakitTuru.Yatsi, MiniYatsiSatir, MiniYatsiSaat),
        ];

        // The timer is only created here; OnAppearing starts it and OnDisappearing stops it.
        _sayac = Dispatcher.CreateTimer();
        _sayac.Interval = TimeSpan.FromSeconds(1);
        _sayac.Tick += (_, _) => SayacTik();

        UstteTutGorseliniUygula();

        var ilk = MiniPencereYonetici.Opaklik;
        OpaklikKaydirici.Value = ilk;
        OpaklikYuzdeEtiketi.Text = $"%{ilk}";
        SemanticProperties.SetDescription(OpaklikButon, $"Pencere opaklığı: %{ilk}");
        ToolTipProperties.SetText(OpaklikButon, $"%{ilk}");
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Removing the handler before adding it keeps repeated appearances from attaching
        // VirdDegisti more than once.
        _ilerleme.Degisti -= VirdDegisti;
        _ilerleme.Degisti += VirdDegisti;
        EkKartlariTazele();

        if (!_gunlukYuklendi)
        {
            // The flag is set before the fire-and-forget call, so another appearance before it
            // finishes does not start a second request.
            _gunlukYuklendi = true;
            _ = GunlukIcerikYukleAsync();
        }

        var konum = _konumDeposu.Getir();
        // Returning here means the timer never starts, so neither the countdown nor the five-tick
        // dhikr refresh runs until a location is chosen.
        if (konum is null)
        {
            MiniKonum.Text = "Konum seçilmedi";
            return;
        }

        // Data is reloaded only when nothing is loaded yet or the stored location has changed;
        // otherwise the timer simply resumes with the cached data.
        if (_konum is null || _bugun is null || !_konum.Equals(konum))
            await VerileriYukleAsync(konum);

        _sayac.Start();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _ilerleme.Degisti -= VirdDegisti;
        _sayac.Stop();

        if (_nabizAktif)
        {
            _nabizAktif = false;
            NabizYardimcisi.Durdur(this);
        }
    }

    private void VirdDegisti()
    {
        // Both card refreshes touch controls, so the work is posted to the main thread whatever
        // thread raised Degisti.
        MainThread.BeginInvokeOnMainThread(EkKartlariTazele);
    }

    private void EkKartlariTazele()
    {
        VirdSatiriniTazele();
        ZikirKartiniTazele();
    }

    private void VirdSatiriniTazele()
    {
        try
        {
            var hedef = _ilerleme.Hedef;
            var ilerleme = _ilerleme.Ilerleme();
            // With no target or no progress value, the card is hidden rather than showing an empty
            // line.
            if (hedef is null || ilerleme is null)
            {
                MiniVirdKart.IsVisible = false;
                return;
            }
            MiniVirdMetin.Text = HusuVakti.Core.Kuran.VirdHatirlatmaPlani.Metin(ilerleme.Value, hedef.Tur);
            MiniVirdKart.IsVisible = true;
        }
        catch (Exception ex)
        {
            MiniVirdKart.IsVisible = false;
            Gunluk.Hata("mini-vird", ex, "vird satırı okunamadı");
        }
    }

    private void ZikirKartiniTazele()
    {
        try
        {
            var aktif = _zikirServisi.ZikirBul(_zikirServisi.AktifZikirId);
            if (aktif is null)
            {
                MiniZikirKart.IsVisible = false;
                return;
            }
            var sayac = _zikirServisi.SayacAl(aktif);
            MiniZikirAd.Text = aktif.Ad;
            // With Sayim 33 and a target of 99 this shows "33/99"; with no target it shows just
            // "33".
            MiniZikirSayim.Text = sayac.Hedef is int hedef ? $"{sayac.Sayim}/{hedef}" : $"{sayac.Sayim}";
            SemanticProperties.SetDescription(MiniZikirButon, $"{aktif.Ad} zikir sayacını bir artır, şimdi {sayac.Sayim}");
            MiniZikirKart.IsVisible = true;
        }
        catch (Exception ex)
        {
            MiniZikirKart.IsVisible = false;
            Gunluk.Hata("mini-zikir", ex, "zikir kartı okunamadı");
        }
    }

    private void MiniZikir_Clicked(object? sender, EventArgs e)
    {
        try
        {
            var aktif = _zikirServisi.ZikirBul(_zikirServisi.AktifZikirId);
            if (aktif is null) return;
            var sayac = _zikirServisi.SayacAl(aktif);
            // When Arttir reports no increase, nothing is recorded or saved and the card is left
            // as it is.
            if (!sayac.Arttir().Artti) return;
            // The day is recorded and the counter saved before the card is redrawn, so the card
            // reads the saved count back from the service.
            _zikirServisi.GunuEkle(aktif.Id);
            _zikirServisi.SayacKaydet(aktif.Id, sayac);
            ZikirKartiniTazele();
        }
        catch (Exception ex)
        {
            Gunluk.Hata("mini-zikir-tik", ex, "zikir artırılamadı");
        }
    }

    private bool _nabizAktif;

    /// <summary>
    /// Acil durumda nabız döngüsünü başlatır, acil durum bitince durdurur (bkz. NabizYardimcisi).
    /// </summary>
    private void NabizDurumunuGuncelle(bool acil)
    {
        // Starts only when the level is urgent, no pulse is running and animations are on; if
        // animations are off, _nabizAktif stays false and SayacTik applies a static red stroke
        // instead.
        if (acil && !_nabizAktif && NabizYardimcisi.AnimasyonlarAcik())
        {
            _nabizAktif = true;
            NabizYardimcisi.Baslat(this,
                alfa =>
                {
                    MiniSayimKart.Stroke = _kizilMat.WithAlpha(alfa);
                    UltraUyariIkonu.Opacity = alfa;
                },
                () => _nabizAktif);
        }
        else if (!acil && _nabizAktif)
        {
            _nabizAktif = false;
            NabizYardimcisi.Durdur(this);
        }
    }

    private async Task VerileriYukleAsync(SeciliKonum konum)
    {
        // En fazla bir yük aynı anda çalışır; arada istenen konum, yük bitince yüklenir.
        if (_yukleniyor)
        {
            // Only the latest request is kept; any earlier pending location is overwritten.
            _bekleyenKonum = konum;
            return;
        }
        _yukleniyor = true;
        try
        {
            var dilim = KonumDeposu.DilimCoz(konum);
            // Today is taken in the location's zone, not the device's: 22:30 UTC is already the
            // next day in a UTC+3 location.
            var bugunTarih = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(_clock.UtcNow, dilim).DateTime);
            var (gunVakit, imsakMetni, yerel) = await _vakitSaglayici.GetBugunVeErtesiImsakAsync(konum, bugunTarih, CancellationToken.None);

            // Fields are assigned only after the await succeeds, so a failed load keeps the
            // previous location's data and date.
            _dilim = dilim;
            _konum = konum;
            _bugun = ApiVakitSaglayici.DtoToGunlukVakitler(gunVakit, bugunTarih);
            _ertesiImsak = ApiVakitSaglayici.SaatCoz(imsakMetni);
            _yuklenenGun = bugunTarih;
            _yerelHesap = yerel;
            _sonYukleme = _clock.UtcNow;

            MiniKonum.Text = konum.Ad;
            // The suffix marks times that the device calculated rather than received from the API.
            MiniHicri.Text = yerel ? $"{gunVakit.Hijri.Formatted} · cihaz hesabı" : gunVakit.Hijri.Formatted;
            MiniImsakSaat.Text = gunVakit.Imsak;
            MiniGunesSaat.Text = gunVakit.Gunes;
            MiniOgleSaat.Text = gunVakit.Ogle;
            MiniIkindiSaat.Text = gunVakit.Ikindi;
            MiniAksamSaat.Text = gunVakit.Aksam;
            MiniYatsiSaat.Text = gunVakit.Yatsi;

            // Running one tick now shows the new countdown without waiting up to a second for the
            // timer.
            SayacTik();
        }
        catch (VakitVerisiYokException)
        {
            MiniKonum.Text = "Vakit hesaplanamadı";
        }
        catch (Exception)
        {
            MiniKonum.Text = "Veri yüklenemedi";
        }
        finally
        {
            // The flag is cleared before the pending load starts; otherwise that call would see a
            // load in progress and just queue itself again.
            _yukleniyor = false;
            var bekleyen = _bekleyenKonum;
            _bekleyenKonum = null;
            // A pending location equal to the one just loaded is dropped.
            if (bekleyen is not null && !bekleyen.Equals(_konum))
                _ = VerileriYukleAsync(bekleyen);
        }
    }

    private void SayacTik()
    {
        // The dhikr card refreshes about every five seconds while the daily cards are visible,
        // even when no prayer data is loaded.
        if (++_kartTikSayisi % 5 == 0 && MiniGunlukKartlar.IsVisible)
            ZikirKartiniTazele();

        if (_bugun is null || _konum is null)
            return;

        var simdi = _clock.UtcNow;
        var dilimSimdiki = TimeZoneInfo.ConvertTime(simdi, _dilim);
        // On a date change, this tick starts the reload and skips redrawing; the !_yukleniyor
        // check stops a new load from starting on every tick while one is still running.
        if (DateOnly.FromDateTime(dilimSimdiki.DateTime) != _yuklenenGun && !_yukleniyor)
        {
            _ = VerileriYukleAsync(_konum);
            // Yeni güne geçince günlük içerik de taze isteniyor.
            _ = GunlukIcerikYukleAsync();
            return;
        }

        // Yerel hesap kullanılıyorsa, yeniden deneme zamanı gelince API yeniden yoklanır.
        if (_yerelHesap && !_yukleniyor && ApiVakitSaglayici.YenidenDenemeZamani(_sonYukleme, simdi))
        {
            // The stamp is updated before the load, so the next retry interval is measured from
            // this attempt; the currently stored location is preferred over the loaded one.
            _sonYukleme = simdi;
            _ = VerileriYukleAsync(_konumDeposu.Getir() ?? _konum);
        }

        var durum = VakitDurumHesaplayici.Hesapla(_bugun, _ertesiImsak, _dilim, simdi);

        // A negative remaining time is clamped to zero, and total hours are cast to int, so 1 h 5
        // min 9 s shows as "01:05:09" and 25 hours shows as "25:…".
        var kalan = durum.KalanSure < TimeSpan.Zero ? TimeSpan.Zero : durum.KalanSure;
        var geriSayim = $"{(int)kalan.TotalHours:D2}:{kalan.Minutes:D2}:{kalan.Seconds:D2}";
        var sirada = durum.SiradakiErtesiGununImsagi
            ? VakitMetinleri.TurkceAd(durum.SiradakiTur) + " (yarın)"
            : VakitMetinleri.TurkceAd(durum.SiradakiTur);

        MiniGeriSayim.Text = geriSayim;
        MiniSiradakiAd.Text = sirada;
        UltraSayac.Text = geriSayim;
        UltraAd.Text = sirada;

        // An urgent level gives a red stroke and red text with the warning icon, a near level
        // gives amber, and any other level gives a gold stroke with light-gold text.
        var (kart, ikincil, pulse) = durum.Seviye switch
        {
            GeriSayimSeviyesi.Acil => (_kizilMat, _kizilMat, true),
            GeriSayimSeviyesi.Yakin => (_amber, _amber, false),
            _ => (_gold, _goldLight, false),
        };
        NabizDurumunuGuncelle(durum.Seviye == GeriSayimSeviyesi.Acil);
        // While the pulse runs, its callback owns the stroke and icon opacity, so the static
        // values are applied only when no pulse is active.
        if (!_nabizAktif)
        {
            MiniSayimKart.Stroke = kart;
            UltraUyariIkonu.Opacity = 1;
        }
        MiniGeriSayim.TextColor = ikincil;
        MiniUyariIkonu.IsVisible = pulse;
        UltraAd.TextColor = kart;
        UltraSayac.TextColor = ikincil;
        UltraUyariIkonu.IsVisible = pulse;

        foreach (var vakitSatiri in durum.Vakitler)
        {
            var (_, grid, label) = _satirlar.First(s => s.Tur == vakitSatiri.Tur);
            // A passed prayer is dimmed to 0.4 with muted text, the next one is gold and bold, a
            // Bugun row is dark gold, and any other status is light gold.
            switch (vakitSatiri.Durum)
            {
                case VakitDurumu.Gecti:
                    grid.Opacity = 0.4;
                    label.TextColor = _muted;
                    label.FontAttributes = FontAttributes.None;
                    break;
                case VakitDurumu.Siradaki:
                    grid.Opacity = 1;
                    label.TextColor = _gold;
                    label.FontAttributes = FontAttributes.Bold;
                    break;
                case VakitDurumu.Bugun:
                    grid.Opacity = 1;
                    label.TextColor = _goldDark;
                    label.FontAttributes = FontAttributes.None;
                    break;
                default:
                    grid.Opacity = 1;
                    label.TextColor = _goldLight;
                    label.FontAttributes = FontAttributes.None;
                    break;
            }
        }
    }

    private void UstteTut_Clicked(object? sender, EventArgs e)
    {
        // The setting is flipped first and the button is restyled from the new value.
        MiniPencereYonetici.HepUstte = !MiniPencereYonetici.HepUstte;
        UstteTutGorseliniUygula();
    }

    /// <summary>
    /// Üstte tut butonunun durumunu gösterir: açıkken altın çerçeve ve parlak metin, kapalıyken
    /// nötr çerçeve ve soluk metin.
    /// </summary>
    private void UstteTutGorseliniUygula()
    {
        var acik = MiniPencereYonetici.HepUstte;
        // BrandBorder is read from resources on each call rather than cached with the other
        // colours.
        UstteTutButon.BorderColor = acik ? _gold : (Color)Application.Current!.Resources["BrandBorder"];
        UstteTutButon.TextColor = acik ? _goldLight : _muted;
        SemanticProperties.SetDescription(UstteTutButon,
            acik ? "Her zaman üstte: açık" : "Her zaman üstte: kapalı");
    }
}
