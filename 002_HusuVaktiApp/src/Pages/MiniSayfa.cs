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
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Kuran;
using HusuVakti.Core.Models;
using HusuVakti.Core.Vakitler;
using HusuVakti.Core.Zikir;
using Colors = Microsoft.Maui.Graphics.Colors;
using Microsoft.Maui.Controls.Shapes;
#if WINDOWS
using HusuVakti.App.WinUI;
#endif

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

#if WINDOWS
        var ilk = MiniPencereYonetici.Opaklik;
#else
        var ilk = 100;
#endif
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
        var (kart, ikincil, uyariGorunur) = durum.Seviye switch
        {
            GeriSayimSeviyesi.Acil => (_kizilMat, _kizilMat, true),
            GeriSayimSeviyesi.Yaklasiyor => (_amber, _amber, false),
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
        MiniUyariIkonu.IsVisible = uyariGorunur;
        UltraAd.TextColor = kart;
        UltraSayac.TextColor = ikincil;
        UltraUyariIkonu.IsVisible = uyariGorunur;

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
                case VakitDurumu.Aktif:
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
#if WINDOWS
        MiniPencereYonetici.HepUstte = !MiniPencereYonetici.HepUstte;
#endif
        UstteTutGorseliniUygula();
    }

    /// <summary>
    /// Üstte tut butonunun durumunu gösterir: açıkken altın çerçeve ve parlak metin, kapalıyken
    /// nötr çerçeve ve soluk metin.
    /// </summary>
    private void UstteTutGorseliniUygula()
    {
#if WINDOWS
        var acik = MiniPencereYonetici.HepUstte;
#else
        var acik = false;
#endif
        // BrandBorder is read from resources on each call rather than cached with the other
        // colours.
        UstteTutButon.BorderColor = acik ? _gold : (Color)Application.Current!.Resources["BrandBorder"];
        UstteTutButon.TextColor = acik ? _goldLight : _muted;
        SemanticProperties.SetDescription(UstteTutButon,
            acik ? "Her zaman üstte: açık" : "Her zaman üstte: kapalı");
    }
}

/*
 * Backs a compact companion page. Toolbar handlers pass window actions to MiniPencereYonetici and
 * TrayYonetici, and UltraModUygula switches between the full and one-line layouts. Three loaders
 * fill the daily verse, hadith and supplication cards. Each loader stores the item's identity in a
 * field, and the matching click handler turns that identity into a Shell route for the main
 * window.
 */
public partial class MiniSayfa : ContentPage
{
    /// <summary>
    /// Shows the main window before hiding this one, then calls GorunumuAnaKaydet. AnaPencereyeGit
    /// repeats these same three steps before it navigates.
    /// </summary>
    private void AnaPencere_Clicked(object? sender, EventArgs e)
    {
#if WINDOWS
        TrayYonetici.PencereyiGoster();
        MiniPencereYonetici.Gizle();
        MiniPencereYonetici.GorunumuAnaKaydet();
#endif
    }

    private void Kapat_Clicked(object? sender, EventArgs e)
    {
#if WINDOWS
        MiniPencereYonetici.Gizle();
#endif
    }

    private void UltraToggle_Clicked(object? sender, EventArgs e)
    {
#if WINDOWS
        MiniPencereYonetici.UltraDegistir();
#endif
    }

    private void Opaklik_Clicked(object? sender, EventArgs e)
        => OpaklikPanel.IsVisible = !OpaklikPanel.IsVisible;

    private void OpaklikKaydirici_ValueChanged(object? sender, ValueChangedEventArgs e)
    {
        // Math.Round uses banker's rounding, so 72.5 becomes 72 and 72.6 becomes 73. That one
        // integer sets the opacity, the label "%73", and the button's description and tooltip.
        int yuzde = (int)Math.Round(e.NewValue);
#if WINDOWS
        MiniPencereYonetici.OpaklikAyarla(yuzde);
#endif
        OpaklikYuzdeEtiketi.Text = $"%{yuzde}";
        SemanticProperties.SetDescription(OpaklikButon, $"Pencere opaklığı: %{yuzde}");
        ToolTipProperties.SetText(OpaklikButon, $"%{yuzde}");
    }

    public void ZeminiSaydamYap()
        => BackgroundColor = Colors.Transparent;

    public void UltraModUygula(bool ultra)
    {
        LogoKutusu.IsVisible = !ultra;
        OpaklikButon.IsVisible = !ultra;
        // The opacity panel is hidden in both modes, so a panel left open does not carry over a
        // layout switch.
        OpaklikPanel.IsVisible = false;
        MarkaEtiketi.IsVisible = !ultra;

        UltraSatir.IsVisible = ultra;
        KonumSatiri.IsVisible = !ultra;
        MiniSayimKart.IsVisible = !ultra;
        MiniVakitListesi.IsVisible = !ultra;
        MiniGunlukKartlar.IsVisible = !ultra;

        // The glyph and the accessible description always name the mode the button would switch
        // to.
        UltraToggleButon.Text = ultra ? "⊞" : "⊟";
        SemanticProperties.SetDescription(
            UltraToggleButon,
            ultra ? "Tam mini görünüme dön" : "Ultra-mini tek satır görünümü aç");
    }

    private async Task GunlukIcerikYukleAsync()
    {
        // Runs the three loads at once. Each loader catches its own exceptions, so one failure
        // does not stop the other cards from filling.
        await Task.WhenAll(AyetiYukleAsync(), HadisiYukleAsync(), DuayiYukleAsync());
    }

    private async Task AyetiYukleAsync()
    {
        try
        {
            var saglayici = await _kuranFabrika.GetAsync();
            var ayet = await saglayici.GununAyetiAsync(_clock);
            // A null verse returns early and leaves _gununAyeti unset, so MiniAyet_Clicked then
            // does nothing.
            if (ayet is null) return;

            _gununAyeti = (ayet.SureNo, ayet.AyetNo);
            MiniAyetArapca.Text = ayet.Arapca;
            MiniAyetMetin.Text  = ayet.Meal ?? "";
            MiniAyetKaynak.Text = $"{ayet.SureNo}:{ayet.AyetNo}";
            MiniAyetKart.IsVisible = true;
        }
        catch { }
    }

    private async Task HadisiYukleAsync()
    {
        try
        {
            var saglayici = await _hadisFabrika.GetAsync();
            var hadis = await saglayici.GununHadisiAsync(_clock);
            if (hadis is null) return;

            _gununHadisiId = hadis.Id;
            MiniHadisMetin.Text  = hadis.Ozet;
            MiniHadisKaynak.Text = hadis.Sihhat;
            MiniHadisKart.IsVisible = true;
        }
        catch { }
    }

    private async Task DuayiYukleAsync()
    {
        try
        {
            var saglayici = await _duaFabrika.GetAsync();
            var dua = await saglayici.GununHadisiAsync(_clock);
            if (dua is null) return;

            _gununDuasiId = dua.Id;
            MiniDuaMetin.Text  = dua.Ozet;
            MiniDuaKaynak.Text = dua.Sihhat;
            MiniDuaKart.IsVisible = true;
        }
        catch { }
    }

    private void MiniAyet_Clicked(object? sender, EventArgs e)
    {
        // The pattern checks that a verse was loaded and also unpacks it. For example, (2, 255)
        // gives the route "kuran?sure=2&ayet=255".
        if (_gununAyeti is not (int s, int a)) return;
        AnaPencereyeGit($"kuran?sure={s}&ayet={a}");
    }

    private void MiniHadis_Clicked(object? sender, EventArgs e)
    {
        if (_gununHadisiId is not int id) return;
        AnaPencereyeGit($"hadis?id={id}");
    }

    private void MiniDua_Clicked(object? sender, EventArgs e)
    {
        if (_gununDuasiId is not int id) return;
        // Supplications share the hadis route and differ only by the kaynak=dua query parameter.
        AnaPencereyeGit($"hadis?kaynak=dua&id={id}");
    }

    private void AnaPencereyeGit(string route)
    {
#if WINDOWS
        TrayYonetici.PencereyiGoster();
        MiniPencereYonetici.Gizle();
        MiniPencereYonetici.GorunumuAnaKaydet();
#endif
        // GoToAsync is not awaited. The OnlyOnFaulted continuation observes a failed navigation
        // without acting on it. Without a Shell, the windows still switch but no navigation
        // happens.
        if (Shell.Current is not null)
            Shell.Current.GoToAsync(route).ContinueWith(t =>
            {
            }, TaskContinuationOptions.OnlyOnFaulted);
    }
}

/*
 * Builds the mini page's whole view tree in code, with shared styles and brand colors taken from
 * app resources (null when a key is missing).
 */
public partial class MiniSayfa : ContentPage
{
    // Marka renkleri uygulama kaynaklarından okunur (BrandNavy, BrandGold ...).
    static Color? Renk(string anahtar) =>
        Application.Current?.Resources.TryGetValue(anahtar, out var deger) == true ? deger as Color : null;

    /// <summary>
    /// Makes one column per width, in order.
    /// </summary>
    static ColumnDefinitionCollection Sutunlar(params GridLength[] genislikler) =>
        new(genislikler.Select(g => new ColumnDefinition(g)).ToArray());

    // The views that InitializeComponent below builds in code (this page has no XAML).
    private Border LogoKutusu, MiniSayimKart, MiniVirdKart, OpaklikPanel;
    private Label MarkaEtiketi, UltraUyariIkonu, UltraSayac, UltraAd, MiniKonum, MiniHicri, MiniSiradakiAd, MiniUyariIkonu, MiniGeriSayim, MiniImsakSaat, MiniGunesSaat, MiniOgleSaat, MiniIkindiSaat, MiniAksamSaat, MiniYatsiSaat, MiniVirdMetin, MiniZikirAd, MiniZikirSayim, MiniAyetKaynak, MiniAyetArapca, MiniAyetMetin, MiniHadisKaynak, MiniHadisMetin, MiniDuaKaynak, MiniDuaMetin, OpaklikYuzdeEtiketi;
    private Grid UltraSatir, MiniImsakSatir, MiniGunesSatir, MiniOgleSatir, MiniIkindiSatir, MiniAksamSatir, MiniYatsiSatir, MiniZikirKart, MiniAyetKart, MiniHadisKart, MiniDuaKart;
    private Button OpaklikButon, UltraToggleButon, UstteTutButon, MiniZikirButon;
    private VerticalStackLayout KonumSatiri, MiniVakitListesi, MiniGunlukKartlar;
    private Slider OpaklikKaydirici;

    /// <summary>
    /// The opacity panel is added after the scroll view, so it draws on top of it.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "Huşû Vakti — Mini";
        BackgroundColor = Renk("BrandNavy");

        // === STİLLER ===
        var miniKontrol = new Style(typeof(Button))
        {
            Setters =
            {
                new Setter { Property = VisualElement.BackgroundColorProperty, Value = Renk("BrandNavyCard") },
                new Setter { Property = Button.TextColorProperty, Value = Renk("BrandGoldLight") },
                new Setter { Property = Button.BorderColorProperty, Value = Renk("BrandBorder") },
                new Setter { Property = Button.BorderWidthProperty, Value = 1d },
                new Setter { Property = Button.CornerRadiusProperty, Value = 8 },
                new Setter { Property = Button.PaddingProperty, Value = new Thickness(0) },
                new Setter { Property = VisualElement.WidthRequestProperty, Value = 32d },
                new Setter { Property = VisualElement.MinimumWidthRequestProperty, Value = 32d },
                new Setter { Property = VisualElement.HeightRequestProperty, Value = 32d },
                new Setter { Property = VisualElement.MinimumHeightRequestProperty, Value = 32d },
                new Setter { Property = Button.FontSizeProperty, Value = 14d },
            }
        };
        Resources["MiniKontrol"] = miniKontrol;

        var vakitAdi = new Style(typeof(Label))
        {
            Setters =
            {
                new Setter { Property = Label.TextColorProperty, Value = Renk("BrandCream") },
                new Setter { Property = Label.FontSizeProperty, Value = 13d },
                new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center },
            }
        };
        Resources["MiniVakitAdi"] = vakitAdi;

        var vakitSaati = new Style(typeof(Label))
        {
            Setters =
            {
                new Setter { Property = Label.TextColorProperty, Value = Renk("BrandGoldLight") },
                new Setter { Property = Label.FontSizeProperty, Value = 13d },
                new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
                new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.End },
                new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center },
            }
        };
        Resources["MiniVakitSaati"] = vakitSaati;

        var gunlukKart = new Style(typeof(Border))
        {
            Setters =
            {
                new Setter { Property = VisualElement.BackgroundColorProperty, Value = Renk("BrandNavyCard") },
                new Setter { Property = Border.StrokeProperty, Value = Renk("BrandGoldDark") },
                new Setter { Property = Border.StrokeThicknessProperty, Value = 1d },
                new Setter { Property = Border.StrokeShapeProperty, Value = new RoundRectangle { CornerRadius = 10 } },
                new Setter { Property = Border.PaddingProperty, Value = new Thickness(12, 9) },
            }
        };
        Resources["MiniGunlukKart"] = gunlukKart;

        var gunlukBaslik = new Style(typeof(Label))
        {
            Setters =
            {
                new Setter { Property = Label.TextColorProperty, Value = Renk("BrandMuted") },
                new Setter { Property = Label.FontSizeProperty, Value = 9d },
                new Setter { Property = Label.CharacterSpacingProperty, Value = 2d },
                new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center },
            }
        };
        Resources["MiniGunlukBaslik"] = gunlukBaslik;

        var gunlukKaynak = new Style(typeof(Label))
        {
            Setters =
            {
                new Setter { Property = Label.TextColorProperty, Value = Renk("BrandGoldLight") },
                new Setter { Property = Label.FontSizeProperty, Value = 9d },
                new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.End },
                new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center },
            }
        };
        Resources["MiniGunlukKaynak"] = gunlukKaynak;

        var gunlukArapca = new Style(typeof(Label))
        {
            Setters =
            {
                new Setter { Property = Label.FontFamilyProperty, Value = "Amiri" },
                new Setter { Property = VisualElement.FlowDirectionProperty, Value = FlowDirection.RightToLeft },
                new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.End },
                new Setter { Property = Label.TextColorProperty, Value = Renk("BrandGoldLight") },
                new Setter { Property = Label.FontSizeProperty, Value = 16d },
                new Setter { Property = Label.LineHeightProperty, Value = 1.6 },
                new Setter { Property = Label.MaxLinesProperty, Value = 1 },
                new Setter { Property = Label.LineBreakModeProperty, Value = LineBreakMode.TailTruncation },
            }
        };
        Resources["MiniGunlukArapca"] = gunlukArapca;

        var gunlukMetin = new Style(typeof(Label))
        {
            Setters =
            {
                new Setter { Property = Label.TextColorProperty, Value = Renk("BrandCream") },
                new Setter { Property = Label.FontSizeProperty, Value = 12d },
                new Setter { Property = Label.LineHeightProperty, Value = 1.3 },
                new Setter { Property = Label.MaxLinesProperty, Value = 2 },
                new Setter { Property = Label.LineBreakModeProperty, Value = LineBreakMode.TailTruncation },
            }
        };
        Resources["MiniGunlukMetin"] = gunlukMetin;

        var gunlukKartButon = new Style(typeof(Button))
        {
            Setters =
            {
                new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent },
                new Setter { Property = Button.BorderWidthProperty, Value = 0d },
                new Setter { Property = Button.CornerRadiusProperty, Value = 10 },
                new Setter { Property = Button.PaddingProperty, Value = new Thickness(0) },
            }
        };
        Resources["MiniGunlukKartButon"] = gunlukKartButon;

        // === ÜST SATIR: logo, marka / ultra-mini satırı, kontrol butonları ===
        var ustSatir = new Grid
        {
            ColumnDefinitions = Sutunlar(GridLength.Auto, GridLength.Star, GridLength.Auto, GridLength.Auto,
                GridLength.Auto, GridLength.Auto, GridLength.Auto),
            ColumnSpacing = 5,
        };

        LogoKutusu = new Border
        {
            BackgroundColor = Renk("BrandCream"),
            Stroke = Renk("BrandGoldDark"),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 7 },
            Padding = new Thickness(1),
            WidthRequest = 26,
            HeightRequest = 26,
            VerticalOptions = LayoutOptions.Center,
            Content = new Image { Source = ImageSource.FromFile("brand_logo.png"), Aspect = Aspect.AspectFit },
        };
        SemanticProperties.SetDescription(LogoKutusu, "Huşû Vakti logosu");
        ustSatir.Add(LogoKutusu);

        MarkaEtiketi = new Label
        {
            Text = "Mihrab",
            FontFamily = "CormorantGaramond",
            FontSize = 18,
            LineBreakMode = LineBreakMode.NoWrap,
            TextColor = Renk("BrandGoldLight"),
            VerticalOptions = LayoutOptions.Center,
        };
        ustSatir.Add(MarkaEtiketi, 1);

        UltraSatir = new Grid
        {
            ColumnDefinitions = Sutunlar(GridLength.Auto, GridLength.Auto, GridLength.Star),
            ColumnSpacing = 6,
            IsVisible = false,
            VerticalOptions = LayoutOptions.Center,
        };
        UltraUyariIkonu = new Label
        {
            Text = "⚠\uFE0E",
            IsVisible = false,
            TextColor = Renk("BrandRedSoft"),
            FontSize = 14,
            VerticalOptions = LayoutOptions.Center,
        };
        SemanticProperties.SetDescription(UltraUyariIkonu, "Vakit yaklaşıyor uyarısı");
        UltraSatir.Add(UltraUyariIkonu);
        UltraSayac = new Label
        {
            Text = "--:--:--",
            TextColor = Renk("BrandGoldLight"),
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
        };
        UltraSatir.Add(UltraSayac, 1);
        UltraAd = new Label
        {
            Text = "—",
            TextColor = Renk("BrandGold"),
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.TailTruncation,
            VerticalOptions = LayoutOptions.Center,
        };
        UltraSatir.Add(UltraAd, 2);
        ustSatir.Add(UltraSatir, 1);

        Button KontrolButonu(string metin, string aciklama, EventHandler tiklandi)
        {
            var buton = new Button { Text = metin, Style = miniKontrol };
            buton.Clicked += tiklandi;
            SemanticProperties.SetDescription(buton, aciklama);
            return buton;
        }

        OpaklikButon = KontrolButonu("◐", "Pencere opaklığını değiştir", Opaklik_Clicked);
        ustSatir.Add(OpaklikButon, 2);
        UltraToggleButon = KontrolButonu("⊟", "Ultra-mini tek satır görünümü aç/kapat", UltraToggle_Clicked);
        ustSatir.Add(UltraToggleButon, 3);
        UstteTutButon = KontrolButonu("📌", "Her zaman üstte aç/kapat", UstteTut_Clicked);
        ustSatir.Add(UstteTutButon, 4);
        ustSatir.Add(KontrolButonu("⤢", "Ana pencereyi aç", AnaPencere_Clicked), 5);
        ustSatir.Add(KontrolButonu("✕", "Mini görünümü tepsiye gizle", Kapat_Clicked), 6);

        // === KONUM + HİCRİ TARİH ===
        MiniKonum = new Label
        {
            Text = "",
            TextColor = Renk("BrandCream"),
            FontSize = 12,
            LineBreakMode = LineBreakMode.WordWrap,
        };
        MiniHicri = new Label
        {
            Text = "",
            TextColor = Renk("BrandMuted"),
            FontSize = 10,
        };
        KonumSatiri = new VerticalStackLayout { Spacing = 1, Children = { MiniKonum, MiniHicri } };

        // === SIRADAKİ VAKİT SAYACI ===
        MiniSiradakiAd = new Label
        {
            Text = "—",
            TextColor = Renk("BrandGold"),
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center,
        };
        MiniUyariIkonu = new Label
        {
            Text = "⚠\uFE0E",
            IsVisible = false,
            TextColor = Renk("BrandRedSoft"),
            FontSize = 18,
            VerticalOptions = LayoutOptions.Center,
        };
        SemanticProperties.SetDescription(MiniUyariIkonu, "Vakit yaklaşıyor uyarısı");
        MiniGeriSayim = new Label
        {
            Text = "--:--:--",
            TextColor = Renk("BrandGoldLight"),
            FontSize = 26,
            FontAttributes = FontAttributes.Bold,
        };
        MiniSayimKart = new Border
        {
            BackgroundColor = Renk("BrandNavyCard"),
            Stroke = Renk("BrandGold"),
            StrokeThickness = 1.5,
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Padding = new Thickness(12, 10),
            Content = new VerticalStackLayout
            {
                Spacing = 2,
                HorizontalOptions = LayoutOptions.Center,
                Children =
                {
                    MiniSiradakiAd,
                    new HorizontalStackLayout
                    {
                        Spacing = 6,
                        HorizontalOptions = LayoutOptions.Center,
                        Children = { MiniUyariIkonu, MiniGeriSayim },
                    },
                },
            },
        };

        // === VAKİT LİSTESİ ===
        Label SaatEtiketi() => new Label { Text = "--:--", Style = vakitSaati };

        Grid VakitSatiri(View adKismi, Label saat)
        {
            var satir = new Grid
            {
                ColumnDefinitions = Sutunlar(GridLength.Star, GridLength.Auto),
                Padding = new Thickness(10, 3),
            };
            satir.Add(adKismi);
            satir.Add(saat, 1);
            return satir;
        }

        MiniImsakSaat = SaatEtiketi();
        MiniImsakSatir = VakitSatiri(new VerticalStackLayout
        {
            Spacing = 0,
            Children =
            {
                new Label { Text = "İmsak", Style = vakitAdi },
                new Label { Text = "Sabah namazı", TextColor = Renk("BrandMuted"), FontSize = 9 },
            },
        }, MiniImsakSaat);
        MiniGunesSaat = SaatEtiketi();
        MiniGunesSatir = VakitSatiri(new Label { Text = "Güneş", Style = vakitAdi }, MiniGunesSaat);
        MiniOgleSaat = SaatEtiketi();
        MiniOgleSatir = VakitSatiri(new Label { Text = "Öğle", Style = vakitAdi }, MiniOgleSaat);
        MiniIkindiSaat = SaatEtiketi();
        MiniIkindiSatir = VakitSatiri(new Label { Text = "İkindi", Style = vakitAdi }, MiniIkindiSaat);
        MiniAksamSaat = SaatEtiketi();
        MiniAksamSatir = VakitSatiri(new Label { Text = "Akşam", Style = vakitAdi }, MiniAksamSaat);
        MiniYatsiSaat = SaatEtiketi();
        MiniYatsiSatir = VakitSatiri(new Label { Text = "Yatsı", Style = vakitAdi }, MiniYatsiSaat);

        MiniVakitListesi = new VerticalStackLayout
        {
            Spacing = 3,
            Children = { MiniImsakSatir, MiniGunesSatir, MiniOgleSatir, MiniIkindiSatir, MiniAksamSatir, MiniYatsiSatir },
        };

        // === GÜNLÜK KARTLAR (vird, zikir, âyet, hadis, dua) ===
        MiniVirdMetin = new Label { Style = gunlukMetin };
        SemanticProperties.SetDescription(MiniVirdMetin, "Bugünkü vird ilerlemesi");
        MiniVirdKart = new Border { IsVisible = false, Style = gunlukKart, Content = MiniVirdMetin };

        MiniZikirAd = new Label { Style = gunlukMetin, MaxLines = 1 };
        MiniZikirSayim = new Label
        {
            Text = "0",
            TextColor = Renk("BrandGoldLight"),
            FontSize = 22,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
        };
        var zikirIcerik = new Grid
        {
            ColumnDefinitions = Sutunlar(GridLength.Star, GridLength.Auto),
            ColumnSpacing = 8,
        };
        zikirIcerik.Add(new VerticalStackLayout
        {
            Spacing = 1,
            VerticalOptions = LayoutOptions.Center,
            Children = { new Label { Text = "ZİKİR", Style = gunlukBaslik }, MiniZikirAd },
        });
        zikirIcerik.Add(MiniZikirSayim, 1);
        MiniZikirButon = new Button { Style = gunlukKartButon };
        MiniZikirButon.Clicked += MiniZikir_Clicked;
        SemanticProperties.SetDescription(MiniZikirButon, "Zikir sayacını bir artır");
        MiniZikirKart = new Grid
        {
            IsVisible = false,
            MinimumHeightRequest = 44,
            Children =
            {
                new Border { Style = gunlukKart, InputTransparent = true, MinimumHeightRequest = 44, Content = zikirIcerik },
                MiniZikirButon,
            },
        };

        Grid GunlukKart(string baslik, Label kaynak, Label? arapca, Label metin, EventHandler tiklandi, string aciklama)
        {
            var basSatir = new Grid { ColumnDefinitions = Sutunlar(GridLength.Star, GridLength.Auto) };
            basSatir.Add(new Label { Text = baslik, Style = gunlukBaslik });
            basSatir.Add(kaynak, 1);
            var govde = new VerticalStackLayout { Spacing = 4 };
            govde.Add(basSatir);
            if (arapca != null) govde.Add(arapca);
            govde.Add(metin);
            var buton = new Button { Style = gunlukKartButon };
            buton.Clicked += tiklandi;
            SemanticProperties.SetDescription(buton, aciklama);
            return new Grid
            {
                IsVisible = false,
                Children =
                {
                    new Border { Style = gunlukKart, InputTransparent = true, Content = govde },
                    buton,
                },
            };
        }

        MiniAyetKaynak = new Label { Style = gunlukKaynak };
        MiniAyetArapca = new Label { Style = gunlukArapca };
        MiniAyetMetin = new Label { Style = gunlukMetin };
        MiniAyetKart = GunlukKart("GÜNÜN ÂYETİ", MiniAyetKaynak, MiniAyetArapca, MiniAyetMetin,
            MiniAyet_Clicked, "Günün âyetini ana pencerede aç");

        MiniHadisKaynak = new Label { Style = gunlukKaynak };
        MiniHadisMetin = new Label { Style = gunlukMetin };
        MiniHadisKart = GunlukKart("GÜNÜN HADİSİ", MiniHadisKaynak, null, MiniHadisMetin,
            MiniHadis_Clicked, "Günün hadisini ana pencerede aç");

        MiniDuaKaynak = new Label { Style = gunlukKaynak };
        MiniDuaMetin = new Label { Style = gunlukMetin };
        MiniDuaKart = GunlukKart("GÜNÜN DUASI", MiniDuaKaynak, null, MiniDuaMetin,
            MiniDua_Clicked, "Günün duasını ana pencerede aç");

        MiniGunlukKartlar = new VerticalStackLayout
        {
            Spacing = 8,
            Children = { MiniVirdKart, MiniZikirKart, MiniAyetKart, MiniHadisKart, MiniDuaKart },
        };

        var kaydirma = new ScrollView
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Never,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(14, 12),
                Spacing = 10,
                Children = { ustSatir, KonumSatiri, MiniSayimKart, MiniVakitListesi, MiniGunlukKartlar },
            },
        };

        // === OPAKLIK PANELİ ===
        OpaklikKaydirici = new Slider
        {
            Minimum = 50,
            Maximum = 100,
            MinimumTrackColor = Renk("BrandGold"),
            MaximumTrackColor = Renk("BrandBorder"),
            ThumbColor = Renk("BrandGoldLight"),
            VerticalOptions = LayoutOptions.Center,
        };
        OpaklikKaydirici.ValueChanged += OpaklikKaydirici_ValueChanged;
        SemanticProperties.SetDescription(OpaklikKaydirici, "Opaklık derecesi, yüzde 50 ile 100 arası");

        OpaklikYuzdeEtiketi = new Label
        {
            Text = "%100",
            TextColor = Renk("BrandGoldLight"),
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            WidthRequest = 40,
            HorizontalTextAlignment = TextAlignment.End,
            VerticalOptions = LayoutOptions.Center,
        };

        var opaklikIcerik = new Grid
        {
            ColumnDefinitions = Sutunlar(GridLength.Star, GridLength.Auto),
            ColumnSpacing = 8,
        };
        opaklikIcerik.Add(OpaklikKaydirici);
        opaklikIcerik.Add(OpaklikYuzdeEtiketi, 1);

        OpaklikPanel = new Border
        {
            IsVisible = false,
            BackgroundColor = Renk("BrandNavyCard"),
            Stroke = Renk("BrandGold"),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            Padding = new Thickness(12, 8),
            Margin = new Thickness(14, 52, 14, 0),
            VerticalOptions = LayoutOptions.Start,
            Content = opaklikIcerik,
        };
        SemanticProperties.SetDescription(OpaklikPanel, "Pencere opaklığı ayarı");

        Content = new Grid { Children = { kaydirma, OpaklikPanel } };
    }
}
