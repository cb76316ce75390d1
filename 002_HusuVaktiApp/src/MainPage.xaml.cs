/*
 * Shows the day's prayer times on time cards and lets the user mark each of the five obligatory
 * prayers as performed by tapping its card. Status rows passed to NamazIsaretleriniGuncelle are
 * cached per time. The method then reads today and the prayer day from the prayer ledger and
 * redraws each card's mark, accessibility text and the empty-state hint. When the prayer day
 * changes, a flag is reset so that the suggestion to add yesterday's unmarked prayers to the
 * make-up list is recomputed once for the new day. Answering that suggestion updates the ledger,
 * saves it and refreshes the suggestion card. The time-of-day background is turned on or off
 * through ArkaplanDurumunuUygula.
 */
using HusuVakti.App.Models;
using HusuVakti.App.Services;
using HusuVakti.Core;
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Kuran;
using HusuVakti.Core.Models;
using HusuVakti.Core.Namaz;
using HusuVakti.Core.Vakitler;
using System.Net.Http;
using System.Net.Http.Json;
using HusuVakti.App.Controls;
using HusuVakti.Core.Ui;
using Microsoft.Maui.Controls.Shapes;
using Color = Microsoft.Maui.Graphics.Color;
using ContentPage = Microsoft.Maui.Controls.ContentPage;
using GeriSayimSeviyesi = HusuVakti.Core.Vakitler.GeriSayimSeviyesi;
using VakitDurumu = HusuVakti.Core.Vakitler.VakitDurumu;
using VakitDurumSatiri = HusuVakti.Core.Vakitler.VakitDurumSatiri;
using HusuVakti.App.Config;
#if WINDOWS
using HusuVakti.App.WinUI;
#endif

namespace HusuVakti.App;

public partial class MainPage : ContentPage
{
    private readonly Color _gold;
    private readonly Color _goldLight;
    private readonly Color _goldDark;
    private readonly Color _muted;
    private readonly Color _cream;
    private readonly Color _cizgi;
    private readonly Color _amber;
    private readonly Color _kizilMat;
    private readonly HttpClient _httpClient;
    private readonly KonumDeposu _konumDeposu;
    private readonly ApiVakitSaglayici _vakitSaglayici;
    private readonly IClock _clock;
    private readonly HadisServisiFabrikasi _hadisFabrika;
    private readonly DuaServisiFabrikasi _duaFabrika;
    private readonly KuranSaglayiciFabrikasi _kuranFabrika;
    private readonly VakitBildirimServisi _bildirimServisi;
    private readonly KuranIlerlemeServisi _ilerleme;
    private readonly VirdHatirlatmaServisi _virdHatirlatma;
    private readonly IDispatcherTimer _sayac;
    private readonly NamazTakibi _namaz;
    /// <summary>
    /// All six times are paired with their card and time label, including Gunes, which has no
    /// prayer mark.
    /// </summary>
    private readonly (VakitTuru tur, Border kart, Label saat)[] _satirlar;
    /// <summary>
    /// Only the five obligatory prayers are listed, and the Imsak card stands for the Sabah prayer.
    /// The array stays empty until NamazKur fills it.
    /// </summary>
    private (VakitTuru tur, FarzVakti vakit, Border kart, Label isaret)[] _namazSatirlari = [];
    /// <summary>
    /// Entries are only ever overwritten. A time missing from a later status list keeps its earlier
    /// status.
    /// </summary>
    private readonly Dictionary<VakitTuru, VakitDurumu> _sonVakitDurumlari = [];
    private SeciliKonum? _konum;
    private GunlukVakitler? _bugun;
    private TimeOnly _ertesiImsak;
    private DateOnly _namazGunu;
    /// <summary>
    /// Set to true once the make-up suggestion has been computed for the current prayer day, and
    /// reset to false when that day changes.
    /// </summary>
    private bool _namazOneriGunuHesaplandi;
    private DateOnly _yuklenenGun;
    private bool _saglikKontroluYapildi;
    private int _saglikDenemesi;
    private bool _yukleniyor;
    private bool _yerelHesap;
    private DateTimeOffset _sonYukleme;
    private SeciliKonum? _bekleyenKonum;
    private object? _planlananImza;
    private bool _gunlukYuklendi;
    private (int Sure, int Ayet)? _gununAyeti;
    private int? _gununHadisiId;
    private int? _gununDuasiId;
    private VakitTuru? _arkaplanPeriyot;
    private bool _arkaplanAGosteriliyor;

    private const string SloganTekSatir = "Huzura Yöneliş | Namaz - Kur'an-ı Kerîm - Hadis";
    private const string SloganIkiSatir = "Huzura Yöneliş\nNamaz - Kur'an-ı Kerîm - Hadis";

    private const double GenisDuzenEsigi = 1120;

    private bool _nabizAktif;

    private TimeZoneInfo _dilim = TimeZoneInfo.Local;

    public MainPage(HttpClient httpClient, KonumDeposu konumDeposu,
        ApiVakitSaglayici vakitSaglayici, IClock clock,
        HadisServisiFabrikasi hadisFabrika, DuaServisiFabrikasi duaFabrika,
        KuranSaglayiciFabrikasi kuranFabrika, VakitBildirimServisi bildirimServisi,
        KuranIlerlemeServisi ilerlemeServisi, VirdHatirlatmaServisi virdHatirlatma,
        NamazTakibi namaz)
    {
        InitializeComponent();
        _ilerleme = ilerlemeServisi;
        _namaz = namaz;
        _virdHatirlatma = virdHatirlatma;
        _httpClient = httpClient;
        _konumDeposu = konumDeposu;
        _vakitSaglayici = vakitSaglayici;
        _clock = clock;
        _hadisFabrika = hadisFabrika;
        _duaFabrika = duaFabrika;
        _kuranFabrika = kuranFabrika;
        _bildirimServisi = bildirimServisi;
        // Every key read below must exist and hold a Color, or the constructor throws.
        var resources = Application.Current!.Resources;
        _gold = (Color)resources["BrandGold"];
        _goldLight = (Color)resources["BrandGoldLight"];
        _goldDark = (Color)resources["BrandGoldDark"];
        _muted = (Color)resources["BrandMuted"];
        _cream = (Color)resources["BrandCream"];
        _cizgi = (Color)resources["BrandBorder"];
        _amber = (Color)resources["BrandAmber"];
        _kizilMat = (Color)resources["BrandRedSoft"];
        _satirlar =
        [
            (VakitTuru.Imsak, ImsakKart, ImsakSaat),
            (VakitTuru.Gunes, GunesKart, GunesSaat),
            (VakitTuru.Ogle, OgleKart, OgleSaat),
            (VakitTuru.Ikindi, IkindiKart, IkindiSaat),
            (VakitTuru.Aksam, AksamKart, AksamSaat),
            (VakitTuru.Yatsi, YatsiKart, YatsiSaat),
        ];
        // This must run after InitializeComponent, because it uses the named cards and mark
        // labels.
        NamazKur();

        // The timer is created here but not started. Once running, it calls SayacTik every second.
        _sayac = Dispatcher.CreateTimer();
        _sayac.Interval = TimeSpan.FromSeconds(1);
        _sayac.Tick += (_, _) => SayacTik();
        // Any size change re-runs both layout adjustments so the slogan and layout match the new
        // width.
        SizeChanged += (_, _) =>
        {
            SloganiUyarla();
            DuzeniUyarla();
        };
    }

    private void NamazKur()
    {
        _namazSatirlari =
        [
            (VakitTuru.Imsak, FarzVakti.Sabah, ImsakKart, ImsakIsaret),
            (VakitTuru.Ogle, FarzVakti.Ogle, OgleKart, OgleIsaret),
            (VakitTuru.Ikindi, FarzVakti.Ikindi, IkindiKart, IkindiIsaret),
            (VakitTuru.Aksam, FarzVakti.Aksam, AksamKart, AksamIsaret),
            (VakitTuru.Yatsi, FarzVakti.Yatsi, YatsiKart, YatsiIsaret),
        ];
        // Each loop pass captures its own tur and vakit, so every card's tap reports its own
        // prayer to NamazDegistir.
        foreach (var (tur, vakit, kart, _) in _namazSatirlari)
        {
            var dokunma = new TapGestureRecognizer();
            dokunma.Tapped += (_, _) => NamazDegistir(tur, vakit);
            kart.GestureRecognizers.Add(dokunma);
        }
    }

    /// <summary>
    /// Returns null for a time that has not yet received a status.
    /// </summary>
    private VakitDurumu? NamazDurumu(VakitTuru tur) =>
        _sonVakitDurumlari.TryGetValue(tur, out var durum) ? durum : null;

    private (DateOnly bugun, DateOnly namazGunu) NamazGunleri()
    {
        // The loaded day's Imsak, or null if no day is loaded, is pushed into the ledger before
        // the two dates are read, so they reflect the current times.
        _namaz.Defter.BugunImsak = _bugun?.Imsak;
        return (_namaz.Defter.Bugun, _namaz.Defter.NamazGunu);
    }

    private void NamazIsaretleriniGuncelle(
        IReadOnlyList<VakitDurumSatiri>? satirlar)
    {
        // A null list leaves the cached statuses untouched, and the marks are redrawn from the
        // cache.
        if (satirlar != null)
        {
            foreach (var satir in satirlar)
            {
                _sonVakitDurumlari[satir.Tur] = satir.Durum;
            }
        }

        var (bugun, namazGunu) = NamazGunleri();
        if (namazGunu != _namazGunu)
        {
            _namazGunu = namazGunu;
            _namazOneriGunuHesaplandi = false;
        }
        var bugunKayitVar = false;
        var kilinanVar = false;
        foreach (var (tur, vakit, kart, isaret) in _namazSatirlari)
        {
            // When the prayer day is earlier than today, for example prayer day the 10th and today
            // the 11th, the Yatsi row reads and marks the 10th's record. In that case it is shown
            // without any status check. All other rows always use today.
            var gun = vakit == FarzVakti.Yatsi && namazGunu < bugun
                ? namazGunu
                : bugun;
            var dunkuYatsi = vakit == FarzVakti.Yatsi && namazGunu < bugun;
            var durum = dunkuYatsi ? null : NamazDurumu(tur);
            var gosterilebilir = dunkuYatsi ||
                durum is VakitDurumu.Aktif or VakitDurumu.Gecti;
            var kilindi = gosterilebilir && _namaz.Defter.Kilindi(gun, vakit);
            // The mark is empty when the card is not shown, a check when the prayer is performed,
            // and a circle otherwise.
            var isaretMetni = !gosterilebilir ? "" : kilindi ? "✓" : "○";
            if (isaret.Text != isaretMetni)
            {
                isaret.Text = isaretMetni;
            }
            bugunKayitVar |= gosterilebilir;
            kilinanVar |= kilindi;
            // Only dimmed cards are raised to 0.9. Opacity is never lowered here.
            if (gosterilebilir && kart.Opacity < 0.9)
            {
                kart.Opacity = 0.9;
            }

            var ad = vakit == FarzVakti.Sabah ? "Sabah" : VakitMetinleri.TurkceAd(tur);
            var erisim = !gosterilebilir ? null : kilindi ? $"{ad} kılındı" : $"{ad} kılınmadı";
            // The description and hint are written only when the description changes, and the hint
            // is cleared for cards that are not shown.
            if (SemanticProperties.GetDescription(kart) != erisim)
            {
                SemanticProperties.SetDescription(kart, erisim);
                SemanticProperties.SetHint(kart,
                    gosterilebilir ? "Dokununca işareti değiştirir" : null);
            }
        }

        // The hint appears only when at least one card is markable and none of them is marked.
        NamazIpucu.IsVisible = bugunKayitVar && !kilinanVar;
        // The suggestion is computed at most once per prayer day.
        if (!_namazOneriGunuHesaplandi)
        {
            KazaOneriGuncelle();
        }
    }

    /// <summary>
    /// Marks the prayer as performed, or unmarks it, on the day its card shows, then saves and
    /// redraws the marks. A card that shows no mark is left alone.
    /// </summary>
    private void NamazDegistir(VakitTuru tur, FarzVakti vakit)
    {
        var (bugun, namazGunu) = NamazGunleri();
        var dunkuYatsi = vakit == FarzVakti.Yatsi && namazGunu < bugun;
        if (!dunkuYatsi && NamazDurumu(tur) is not (VakitDurumu.Aktif or VakitDurumu.Gecti)) return;
        _namaz.Defter.Degistir(dunkuYatsi ? namazGunu : bugun, vakit);
        try
        {
            _namaz.Kaydet();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Gunluk.Hata("namaz", ex, "kayıt hatası");
            VeriDurumu.Text = "Kaydedilemedi.";
        }
        NamazIsaretleriniGuncelle(null);
    }

    private void KazaOneriGuncelle()
    {
        // The flag is set before the count, so a day with no unmarked prayers is still not
        // recomputed.
        _namazOneriGunuHesaplandi = true;
        var eksik = _namaz.Defter.DunIsaretsiz();
        KazaOneriKart.IsVisible = eksik.Count > 0;
        if (eksik.Count > 0)
        {
            KazaOneriMetin.Text = $"Dün {eksik.Count} vakit işaretlenmedi — kazaya ekle?";
        }
    }

    private void KazaOneriEkle_Clicked(object sender, EventArgs e)
    {
        KazaOneriniYanitla(ekle: true);
    }

    private void KazaOneriHayir_Clicked(object sender, EventArgs e)
    {
        KazaOneriniYanitla(ekle: false);
    }

    /// <summary>
    /// Either adds yesterday's unmarked prayers to the make-up list or dismisses the suggestion,
    /// then saves in both cases. Only IO and access errors are caught, logged and shown. Any other
    /// exception propagates. The card is then recomputed from the ledger.
    /// </summary>
    private void KazaOneriniYanitla(bool ekle)
    {
        if (ekle)
        {
            _namaz.DunIsaretsizleriKazayaEkle();
        }
        else
        {
            _namaz.Defter.DunOnerisiniKapat();
        }

        try
        {
            _namaz.Kaydet();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Gunluk.Hata("namaz", ex, "kayıt hatası");
            VeriDurumu.Text = "Kaydedilemedi.";
        }
        KazaOneriGuncelle();
    }
    /// <summary>
    /// The navigation task is discarded, so its outcome is not awaited here.
    /// </summary>
    private void Kaza_Clicked(object sender, EventArgs e) =>
        _ = Shell.Current.GoToAsync("kaza");

    private void DiniGunler_Clicked(object sender, EventArgs e) =>
        _ = Shell.Current.GoToAsync("dini-gunler");

    /// <summary>
    /// Can be called from any thread. The background change itself always runs on the main thread.
    /// </summary>
    private void ArkaplanTercihiDegisti() =>
        MainThread.BeginInvokeOnMainThread(ArkaplanDurumunuUygula);

    /// <summary>
    /// Gives a tint colour for each time period, and every other value, including Yatsi, falls back
    /// to the last colour.
    /// </summary>
    private static Color TonRengi(VakitTuru periyot) => periyot switch
    {
        VakitTuru.Imsak => Color.FromArgb("#22184A"),
        VakitTuru.Gunes => Color.FromArgb("#15263A"),
        VakitTuru.Ogle => Color.FromArgb("#020617"),
        VakitTuru.Ikindi => Color.FromArgb("#3A2410"),
        VakitTuru.Aksam => Color.FromArgb("#38160E"),
        _ => Color.FromArgb("#01030D"),
    };

    private void ArkaplanDurumunuUygula()
    {
        // Clearing the remembered period before calling SayacTik leaves it with no earlier period
        // to compare against.
        if (ArkaplanAyarlari.Acik)
        {
            _arkaplanPeriyot = null;
            SayacTik();
            return;
        }

        // When the background is off, both layers are hidden, their sources are dropped and the
        // scrim is hidden as well.
        _arkaplanPeriyot = null;
        ArkaplanA.IsVisible = false;
        ArkaplanB.IsVisible = false;
        ArkaplanA.Source = null;
        ArkaplanB.Source = null;
        ScrimKatmani.IsVisible = false;
    }
}

/*
 * Shows today's prayer times for the stored location and keeps them current. A per-second tick
 * (SayacTik) drives the countdown, the card styling, the time-of-day background and the reload
 * when the local day changes. OnAppearing subscribes listeners, starts the one-shot health check
 * and daily-content loads, then either loads data or only reschedules notifications.
 * VerileriYukleAsync shares _bugun, _konum, _dilim and _yuklenenGun with the tick; a _yukleniyor
 * guard allows one load at a time. OnDisappearing undoes the subscriptions and stops the timer and
 * the pulse animation.
 */
public partial class MainPage : ContentPage
{
    /// <summary>
    /// Runs on every tick but only starts a transition when the active period differs from the
    /// stored one, so the crossfade is not restarted each second.
    /// </summary>
    void ArkaplaniGuncelle(VakitDurumSonucu sonuc)
    {
        if (!ArkaplanAyarlari.Acik) return;
        var periyot = ArkaplanEslemesi.AktifPeriyot(sonuc);
        if (periyot == _arkaplanPeriyot) return;
        // The period is stored before the fade starts, so ticks that arrive during the 700 ms fade
        // see no change and start nothing.
        _arkaplanPeriyot = periyot;
        // Fire-and-forget, so the tick does not wait for the fade to finish.
        _ = GorseleGecAsync(ArkaplanEslemesi.GorselAdi(periyot), TonRengi(periyot));
    }

    // İki Image slotu arası çapraz geçiş: yeni görsel opak inerken eski silinir (700 ms CubicInOut)
    async Task GorseleGecAsync(string dosya, Color ton)
    {
        // The slot not currently shown becomes the new one. The flag flips before any await, so
        // consecutive calls alternate between the A and B slots.
        var yeni = _arkaplanAGosteriliyor ? ArkaplanB : ArkaplanA;
        var eski = _arkaplanAGosteriliyor ? ArkaplanA : ArkaplanB;
        _arkaplanAGosteriliyor = !_arkaplanAGosteriliyor;

        // The scrim is tinted for the new period and made visible before the image is swapped in.
        ScrimiKur(ton);
        ScrimKatmani.IsVisible = true;

        yeni.Source = ImageSource.FromFile(dosya);
        // İlk arka plan (eski görünmüyor) anında gelir; sonrakiler 700 ms çapraz geçiş
        if (eski.IsVisible && NabizYardimcisi.AnimasyonlarAcik())
        {
            yeni.Opacity = 0;
            yeni.IsVisible = true;
            await yeni.FadeToAsync(1, 700, Easing.CubicInOut);
        }
        else
        {
            yeni.Opacity = 1;
            yeni.IsVisible = true;
        }

        // The old slot is hidden only after the new one is fully opaque, and only if no later swap
        // (a return home during the fade) has made it the shown slot again. Its source is cleared
        // and its opacity reset to 1, leaving it ready for the next swap.
        if (ReferenceEquals(eski, _arkaplanAGosteriliyor ? ArkaplanA : ArkaplanB)) return;
        eski.IsVisible = false;
        eski.Source = null;
        eski.Opacity = 1;
    }

    // Okunabilirlik örtüsü: üstte vakit tonunun seyreltilmiş hali, ortada ve altta koyu lacivert
    void ScrimiKur(Color ton)
    {
        // The gradient runs top to bottom in relative coordinates: the period tone at 0.8 alpha at
        // the top, then the dark colour at 0.74 in the middle and 0.88 at the bottom.
        var koyu = Color.FromArgb("#020617");
        ScrimKatmani.Background = new LinearGradientBrush(
            new GradientStopCollection
            {
                new GradientStop(ton.WithAlpha(0.8f), 0f),
                new GradientStop(koyu.WithAlpha(0.74f), 0.5f),
                new GradientStop(koyu.WithAlpha(0.88f), 1f)
            },
            new Point(0, 0),
            new Point(0, 1));
    }

    /// <summary>
    /// Width is not positive before the page is measured, so the single-line slogan is used until a
    /// real width below 520 is known.
    /// </summary>
    void SloganiUyarla()
    {
        // 520 pt altında slogan iki satır olarak gösterilir
        var sloganMetni = Width > 0 && Width < 520 ? SloganIkiSatir : SloganTekSatir;
        // Text is assigned only when it differs, so repeated size events do not reset the label.
        if (Slogan.Text != sloganMetni) Slogan.Text = sloganMetni;
    }

    void DuzeniUyarla()
    {
        // Wide layout uses two fixed columns of 520 and 480 with 28 spacing, 1028 in total,
        // centred. Narrow layout collapses column 1 to zero and moves the daily cards to row 1,
        // spanning both columns.
        bool genis = Width >= GenisDuzenEsigi;

        AnaIzgara.HorizontalOptions = genis ? LayoutOptions.Center : LayoutOptions.Fill;
        AnaIzgara.ColumnSpacing = genis ? 28 : 0;
        AnaIzgara.ColumnDefinitions[0].Width = genis
            ? new GridLength(520)
            : GridLength.Star;
        AnaIzgara.ColumnDefinitions[1].Width = genis
            ? new GridLength(480)
            : new GridLength(0);

        if (genis)
        {
            Grid.SetRow(GunlukKartlar, 0);
            Grid.SetColumn(GunlukKartlar, 1);
            Grid.SetColumnSpan(GunlukKartlar, 1);
            GunlukKartlar.MaximumWidthRequest = 480;
        }
        else
        {
            Grid.SetRow(GunlukKartlar, 1);
            Grid.SetColumn(GunlukKartlar, 0);
            Grid.SetColumnSpan(GunlukKartlar, 2);
            GunlukKartlar.MaximumWidthRequest = 520;
        }

        // Narrow layout caps the verse, hadith and prayer texts at a few lines; the "more" links
        // below are shown only then.
        AyetArapca.MaxLines = genis ? 4 : 2;
        AyetMetin.MaxLines = genis ? 10 : 3;
        HadisMetin.MaxLines = genis ? 12 : 3;
        DuaMetin.MaxLines = genis ? 12 : 3;

        // Genişte metin izin verdiği kadar tam açılır; "daha fazlası ›" yalnız dar düzende anlamlı
        AyetDevam.IsVisible = !genis;
        HadisDevam.IsVisible = !genis;
        DuaDevam.IsVisible = !genis;
    }

    protected override async void OnAppearing()
    {
        // Each handler is removed before it is added, so repeated appearances never leave a double
        // subscription.
        base.OnAppearing();

        // Arka plan ayarı dinleyicisi ve ilk görsel
        ArkaplanAyarlari.Degisti -= ArkaplanTercihiDegisti;
        ArkaplanAyarlari.Degisti += ArkaplanTercihiDegisti;
        ArkaplanDurumunuUygula();

        _ilerleme.Degisti -= HatimDegisti;
        _ilerleme.Degisti += HatimDegisti;
        HatimKartiniGuncelle();

        // Reminder planning runs on every appearance, fire-and-forget.
        _ = _virdHatirlatma.PlanlaAsync();

        // Sunucu sağlığı bir kez sınanır; sayfa gezinmelerinde MainPage OnAppearing yeniden tetiklenir
        if (!_saglikKontroluYapildi)
        {
            // The flag is set before the call. SunucuDurumunuGuncelleAsync clears it again on
            // failure while its own retries run.
            _saglikKontroluYapildi = true;
            _ = SunucuDurumunuGuncelleAsync();
        }

        // Günlük içerik de bir kez, arka planda yüklenir
        if (!_gunlukYuklendi)
        {
            _gunlukYuklendi = true;
            _ = GunlukIcerikYukleAsync();
        }

        // With no stored location the page goes to the search route and returns early, so the
        // timer is not started.
        var konum = _konumDeposu.Getir();
        if (konum is null)
        {
            await Shell.Current.GoToAsync("konum-arama");
            return;
        }
        else if (_konum is null || _bugun is null || !_konum.Equals(konum))
            await VerileriYukleAsync(konum);
        else
        {
            // Aynı konum: geri sayım devam eder, bildirimler sessizce yenilenir
            try { await _bildirimServisi.VakitleriPlanlaAsync(_bugun, _dilim, _clock); }
            catch { /* Bildirim planlama başarısızlığı arayüzü bozmaz */ }
        }

        // Reached only when a location exists; the timer is restarted on every appearance and
        // stopped in OnDisappearing.
        _sayac.Start();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Mirrors OnAppearing so the hidden page neither reacts to setting changes nor keeps
        // ticking or pulsing.
        ArkaplanAyarlari.Degisti -= ArkaplanTercihiDegisti;
        _ilerleme.Degisti -= HatimDegisti;
        _sayac.Stop();
        if (_nabizAktif)
        {
            _nabizAktif = false;
            NabizYardimcisi.Durdur(this);
        }
    }

    void NabizDurumunuGuncelle(bool acil)
    {
        // The pulse starts once, when the urgent state begins and animations are enabled. The
        // stroke setter and the condition reading _nabizAktif are passed to NabizYardimcisi.
        if (acil && !_nabizAktif && NabizYardimcisi.AnimasyonlarAcik())
        {
            _nabizAktif = true;
            NabizYardimcisi.Baslat(this,
                alfa => GeriSayimKart.Stroke = _kizilMat.WithAlpha(alfa),
                () => _nabizAktif);
        }
        else if (!acil && _nabizAktif)
        {
            // The pulse stops only on leaving the urgent state; while urgent, later ticks leave it
            // running.
            _nabizAktif = false;
            NabizYardimcisi.Durdur(this);
        }
    }

    async Task VerileriYukleAsync(SeciliKonum konum)
    {
        // Only one load runs at a time. A location requested meanwhile overwrites any earlier
        // pending one, so the latest request wins.
        if (_yukleniyor)
        {
            // Yükleme sürerken gelen konum saklanır; yükleme bitince gerekirse onunla yeniden yüklenir
            _bekleyenKonum = konum;
            return;
        }
        _yukleniyor = true;

        try
        {
            // The date comes from the location's time zone, not the device's. At 22:30 UTC in a
            // UTC+3 zone the local time is 01:30, so the next day's times are fetched.
            var dilim = KonumDeposu.DilimCoz(konum);
            var yerel = TimeZoneInfo.ConvertTime(_clock.UtcNow, dilim);
            var bugunTarih = DateOnly.FromDateTime(yerel.DateTime);

            // Along with today's times, this returns the next day's imsak as a string and a flag
            // telling whether the times were computed on the device.
            var (dto, imsakStr, yerelHesap) = await _vakitSaglayici.GetBugunVeErtesiImsakAsync(konum, bugunTarih);

            // State is replaced only after the fetch succeeds, so a failed load keeps the previous
            // day's data and countdown.
            _dilim = dilim;
            _konum = konum;
            _bugun = ApiVakitSaglayici.DtoToGunlukVakitler(dto, bugunTarih);
            _ertesiImsak = ApiVakitSaglayici.SaatCoz(imsakStr);
            _yuklenenGun = bugunTarih;
            _yerelHesap = yerelHesap;
            _sonYukleme = _clock.UtcNow;

            KonumAd.Text = konum.Ad;
            HicriTarih.Text = dto.Hijri.Formatted;

            ImsakSaat.Text = dto.Imsak;
            GunesSaat.Text = dto.Gunes;
            OgleSaat.Text = dto.Ogle;
            IkindiSaat.Text = dto.Ikindi;
            AksamSaat.Text = dto.Aksam;
            YatsiSaat.Text = dto.Yatsi;

            VeriDurumu.Text = yerelHesap
                ? "Sunucuya ulaşılamadı — vakitler cihazda hesaplandı (Diyanet yöntemi)."
                : "";

            // Refreshes the countdown and cards at once instead of waiting for the next tick.
            SayacTik();

            // Aynı vakitler ve konum için bildirimler yeniden planlanmaz
            var imza = (_bugun, _ertesiImsak, konum);
            // Tuple equality compares each element, so identical times, next imsak and location
            // skip the persistent-notification save and the rescheduling. The finally block still
            // runs after this return.
            if (Equals(_planlananImza, imza)) return;

            // Kalıcı bildirim için vakit verisi kaydedilir
            KaliciBildirimVerisi.Kaydet(_bugun, _ertesiImsak, _dilim.Id, konum.Ad, konum.Lat, konum.Lon);
            if (_bildirimServisi.Acik)
                KaliciBildirim.Baslat();
            // The signature is recorded before scheduling, so a scheduling failure is not retried
            // for the same data.
            _planlananImza = imza;

            try { await _bildirimServisi.VakitleriPlanlaAsync(_bugun, _dilim, _clock); }
            catch { /* Bildirim planlama başarısızlığı arayüzü bozmaz */ }
        }
        catch (VakitVerisiYokException)
        {
            VeriDurumu.Text = "Bu konum ve gün için vakit hesaplanamadı.";
        }
        catch (Exception)
        {
            VeriDurumu.Text = "Vakit verisi yüklenirken hata oluştu.";
        }
        finally
        {
            // The guard is released in every outcome. A pending location is loaded only if it
            // differs from the one now held.
            _yukleniyor = false;

            // Yükleme sırasında farklı bir konum seçildiyse o konum hemen yüklenir
            var bekleyen = _bekleyenKonum;
            _bekleyenKonum = null;
            if (bekleyen is not null && !bekleyen.Equals(_konum))
                _ = VerileriYukleAsync(bekleyen);
        }
    }

    // Saniyelik sayaç tiki: gün değiştiyse veriyi yeniler, geri sayımı ve vakit kartlarını günceller
    void SayacTik()
    {
        // Nothing is drawn until a load has succeeded at least once.
        if (_bugun is null || _konum is null) return;

        var anlik = _clock.UtcNow;
        var yerel = TimeZoneInfo.ConvertTime(anlik, _dilim);
        // A new local day triggers a reload and ends this tick. While a load is already running,
        // the tick keeps using the current data.
        if (DateOnly.FromDateTime(yerel.DateTime) != _yuklenenGun && !_yukleniyor)
        {
            _ = VerileriYukleAsync(_konum);
            return;
        }

        // Yerel hesaplamaya düşülmüşse sunucu periyodik olarak yeniden denenir
        if (_yerelHesap
            && !_yukleniyor
            && ApiVakitSaglayici.YenidenDenemeZamani(_sonYukleme, anlik))
        {
            // The retry time is moved forward before the load starts, so later ticks do not fire
            // duplicate retries.
            _sonYukleme = anlik;
            // Kayıtlı konum tercih edilir; yoksa mevcut konumla yenilenir
            _ = VerileriYukleAsync(_konumDeposu.Getir() ?? _konum);
        }

        var sonuc = VakitDurumHesaplayici.Hesapla(_bugun, _ertesiImsak, _dilim, anlik);
        ArkaplaniGuncelle(sonuc);

        // A negative remaining time is shown as zero. Hours use TotalHours, so 25 h 3 min 7 s
        // displays as 25:03:07.
        var kalan = sonuc.KalanSure < TimeSpan.Zero ? TimeSpan.Zero : sonuc.KalanSure;
        GeriSayim.Text = $"{(int)kalan.TotalHours:D2}:{kalan.Minutes:D2}:{kalan.Seconds:D2}";

        // "(yarın)" is appended when the next time is the following day's imsak.
        SiradakiVakitAdi.Text = sonuc.SiradakiErtesiGununImsagi
            ? VakitMetinleri.TurkceAd(sonuc.SiradakiTur) + " (yarın)"
            : VakitMetinleri.TurkceAd(sonuc.SiradakiTur);

        // The 30-minute level uses amber, the 10-minute level uses red and shows the warning icon,
        // and any other level uses gold.
        var (sayacRengi, ikonRengi, uyariGorunur) = sonuc.Seviye switch
        {
            GeriSayimSeviyesi.Yaklasiyor => (_amber, _amber, false),
            GeriSayimSeviyesi.Acil => (_kizilMat, _kizilMat, true),
            _ => (_gold, _goldLight, false)
        };

        NabizDurumunuGuncelle(sonuc.Seviye == GeriSayimSeviyesi.Acil);
        // While pulsing, the card stroke is driven by the pulse callback, so the tick does not
        // overwrite it.
        if (!_nabizAktif)
            GeriSayimKart.Stroke = sayacRengi;
        GeriSayim.TextColor = ikonRengi;
        UyariIkonu.IsVisible = uyariGorunur;

        foreach (VakitDurumSatiri satir in sonuc.Vakitler)
        {
            // Every type in sonuc.Vakitler must have a row in _satirlar; First throws otherwise.
            var (_, kart, etiket) = _satirlar.First(s => s.tur == satir.Tur);
            switch (satir.Durum)
            {
                // Past times are dimmed to 0.48 opacity. The next time gets a dark-gold border,
                // and the current time gets a 2-wide gold border.
                case VakitDurumu.Gecti:
                    kart.Opacity = 0.48;
                    kart.Stroke = _cizgi;
                    kart.StrokeThickness = 1;
                    etiket.TextColor = _cream;
                    break;
                case VakitDurumu.Siradaki:
                    kart.Opacity = 1;
                    kart.Stroke = _goldDark;
                    kart.StrokeThickness = 1;
                    etiket.TextColor = _goldLight;
                    break;
                case VakitDurumu.Aktif:
                    kart.Opacity = 1;
                    kart.Stroke = _gold;
                    kart.StrokeThickness = 2;
                    etiket.TextColor = _gold;
                    break;
                default:
                    kart.Opacity = 1;
                    kart.Stroke = _cizgi;
                    kart.StrokeThickness = 1;
                    etiket.TextColor = _goldLight;
                    break;
            }
        }

        // Namaz kılındı işaretleri güncellenir
        NamazIsaretleriniGuncelle(sonuc.Vakitler);
    }

    /// <summary>
    /// Each button only navigates to its Shell route.
    /// </summary>
    void KonumDegistir_Clicked(object? sender, EventArgs e)
        => _ = Shell.Current.GoToAsync("konum-arama");

    void SesIndir_Clicked(object? sender, EventArgs e)
        => _ = Shell.Current.GoToAsync("ses-indir");

    void Kible_Clicked(object? sender, EventArgs e)
        => _ = Shell.Current.GoToAsync("kible");

    void Hakkinda_Clicked(object? sender, EventArgs e)
        => _ = Shell.Current.GoToAsync("hakkinda");

    #region Hatim ve virdim
    /// <summary>
    /// The refresh is posted to the main thread, whichever thread raises the event, because it
    /// writes to controls.
    /// </summary>
    void HatimDegisti()
        => MainThread.BeginInvokeOnMainThread(HatimKartiniGuncelle);

    void HatimKartiniGuncelle()
    {
        var ozet = _ilerleme.HatimOzeti();
        HatimMetin.Text = $"Hatim: {ozet.Okunan}/{ozet.Toplam} cüz";
        // A zero total shows an empty bar instead of dividing by zero; 12 of 30 cüz gives 0.4.
        HatimBar.Progress = ozet.Toplam == 0 ? 0 : (double)ozet.Okunan / ozet.Toplam;

        var hedef = _ilerleme.Hedef;
        if (hedef is not null && _ilerleme.Ilerleme() is { } vird)
        {
            VirdMetin.Text = vird.Tamam ? "Bugünkü vird tamam ✓" : "Bugün " + VirdHatirlatmaPlani.Ozet(vird, hedef.Tur);
            // Max(1, …) guards a zero target, and Min caps the bar when the target is exceeded: 7
            // of 5 gives 1.4, shown as 1.
            VirdBar.Progress = Math.Min(1.0, vird.Yapilan / (double)Math.Max(1, vird.Hedef));
            VirdBar.IsVisible = true;
        }
        else
        {
            VirdMetin.Text = "Günlük vird hedefi koy";
            VirdBar.IsVisible = false;
        }
        // The card's accessibility description joins the hatim and vird texts.
        SemanticProperties.SetDescription(HatimKart, $"{HatimMetin.Text}. {VirdMetin.Text}");
    }

    /// <summary>
    /// Without a vird target, tapping opens the target settings instead of the reader.
    /// </summary>
    void Hatim_Tapped(object? sender, EventArgs e)
        => _ = Shell.Current.GoToAsync(_ilerleme.Hedef is null ? "vird-ayar" : "kuran");

    void VirdAyar_Clicked(object? sender, EventArgs e)
        => _ = Shell.Current.GoToAsync("vird-ayar");

    void Kuran_Clicked(object? sender, EventArgs e)
        => _ = Shell.Current.GoToAsync("kuran");

    void Hadis_Clicked(object? sender, EventArgs e)
        => _ = Shell.Current.GoToAsync("hadis");

    void Zikirmatik_Clicked(object? sender, EventArgs e)
        => _ = ZikirGiris.GitAsync();
    #endregion

    #region Günlük içerik
    // Ayet, hadis ve dua aynı saatle birlikte yüklenir; dokunma bağlantıları yüklenen içeriğin kimliğine (sure/ayet, id) bağlanır
    async Task GunlukIcerikYukleAsync()
    {
        // All three loads share one clock and run concurrently. Each catches its own exceptions,
        // so WhenAll always completes normally.
        var saat = GunlukSaati();
        await Task.WhenAll(
            AyetiYukleAsync(saat),
            HadisiYukleAsync(saat),
            DuayiYukleAsync(saat));
    }

    /// <summary>
    /// Günlük içeriğin seçiminde kullanılan saat
    /// </summary>
    IClock GunlukSaati() => _clock;

    async Task AyetiYukleAsync(IClock saat)
    {
        try
        {
            // The card stays hidden unless the service returns a verse. The stored surah and verse
            // numbers are what the tap handler opens.
            var servis = await _kuranFabrika.GetAsync();
            var ayet = await servis.GununAyetiAsync(saat);
            if (ayet is null) return;

            _gununAyeti = (ayet.SureNo, ayet.AyetNo);
            AyetArapca.Text = ayet.Arapca;
            AyetMetin.Text = ayet.Meal ?? "";
            AyetKaynak.Text = $"{ayet.SureNo}:{ayet.AyetNo}";
            AyetKart.IsVisible = true;
        }
        catch (Exception)
        {
            // Günlük içerik arayüzü bloke etmez — öge gizli kalır
        }
    }

    async Task HadisiYukleAsync(IClock saat)
    {
        try
        {
            // Same pattern as the verse: the card is shown and the id stored only when a hadith is
            // returned.
            var servis = await _hadisFabrika.GetAsync();
            var hadis = await servis.GununHadisiAsync(saat);
            if (hadis is null) return;

            _gununHadisiId = hadis.Id;
            HadisMetin.Text = hadis.Ozet;
            HadisKaynak.Text = hadis.Sihhat;
            HadisKart.IsVisible = true;
        }
        catch (Exception)
        {
            // Günlük içerik arayüzü bloke etmez — öge gizli kalır
        }
    }

    async Task DuayiYukleAsync(IClock saat)
    {
        try
        {
            // The prayer comes from the dua factory's service; its Ozet and Sihhat fill the text
            // and source labels.
            var servis = await _duaFabrika.GetAsync();
            var dua = await servis.GununHadisiAsync(saat);
            if (dua is null) return;

            _gununDuasiId = dua.Id;
            DuaMetin.Text = dua.Ozet;
            DuaKaynak.Text = dua.Sihhat;
            DuaKart.IsVisible = true;
        }
        catch (Exception)
        {
            // Günlük içerik arayüzü bloke etmez — öge gizli kalır
        }
    }

    void GununAyeti_Tapped(object? sender, EventArgs e)
    {
        // Tapping before the verse has loaded does nothing.
        if (_gununAyeti is (int sure, int ayet))
            _ = Shell.Current.GoToAsync($"kuran?sure={sure}&ayet={ayet}");
    }

    void GununHadisi_Tapped(object? sender, EventArgs e)
    {
        if (_gununHadisiId is int id)
            _ = Shell.Current.GoToAsync($"hadis?id={id}");
    }

    void GununDuasi_Tapped(object? sender, EventArgs e)
    {
        // Dua, hadis sayfasında dua kaynağıyla açılır
        if (_gununDuasiId is int id)
            _ = Shell.Current.GoToAsync($"hadis?kaynak=dua&id={id}");
    }
    #endregion

    // Mini pencereyi açar, ana pencereyi gizler ve mini görünümü kaydeder
    void MiniGorunum_Clicked(object? sender, EventArgs e)
    {
        // The mini window is opened or brought forward first, then the main window is hidden and
        // mini view is saved as the current view.
#if WINDOWS
        MiniPencereYonetici.AcVeyaOneGetir();
        TrayYonetici.PencereyiGizle();
        MiniPencereYonetici.GorunumuMiniKaydet();
#endif
    }

    async Task SunucuDurumunuGuncelleAsync()
    {
        try
        {
            // A null body or missing version still counts as live and shows "?" as the version.
            var saglik = await _httpClient.GetFromJsonAsync<SaglikYaniti>("/health");
            SunucuDurumu.Text = $"Sunucu: canlı (v{saglik?.Version ?? "?"})";
            SunucuDurumu.TextColor = _gold;
            _saglikKontroluYapildi = true;  // Başarılı — sonraki girişte tekrar sınanmasın
            _saglikDenemesi = 0;
        }
        catch (Exception e)
        {
            SunucuDurumu.Text = "Sunucu: çevrimdışı";
            SunucuDurumu.TextColor = _muted;

            // Başarısızlıkta sağlık sınaması belirlenen aralıklarla arka planda yinelenir
            _saglikKontroluYapildi = false;
            // After all delays in SaglikYenidenDeneme are used, a warning is logged and retrying
            // stops. With three delays, the check runs at most four times.
            if (_saglikDenemesi >= SaglikYenidenDeneme.Length)
            {
                Gunluk.Uyari("ag", $"Sunucu sağlık kontrolü başarısız, yeniden denemeler bitti — {e.GetType().Name}");
                return;
            }

            // The post-increment makes each retry take the next delay in order.
            var aralik = SaglikYenidenDeneme[_saglikDenemesi++];
            Gunluk.Bilgi("ag", $"Sunucu sağlık kontrolü başarısız ({e.GetType().Name}); {aralik.TotalSeconds:0} sn sonra yeniden denenecek");
            await Task.Delay(aralik);

            // The retry awaits itself recursively, so the chain ends either on success, which
            // resets the counter, or when the delays run out.
            await SunucuDurumunuGuncelleAsync();
        }
    }
}

/*
 * Declares part of the main page: an escalating series of wait intervals and a three-string record
 * shaped for a JSON reply.
 */
public partial class MainPage : ContentPage
{
    /// <summary>
    /// The order is shortest first, so each later entry waits longer than the one before.
    /// </summary>
    static readonly TimeSpan[] SaglikYenidenDeneme =
    [
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(60),
        TimeSpan.FromMinutes(5),
    ];

    private sealed record SaglikYaniti(
        string Status,
        string Service,
        string Version);
}
