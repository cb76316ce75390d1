/*
 * Shows the state of the KiraatOynatici service taken from the app's service container, and turns
 * taps into calls on that player or into events for the host page. Work happens only between
 * Loaded and Unloaded: Baglan subscribes to the player's DurumDegisti and HazirlikIlerledi and to
 * TemaYonetici.Degisti, and starts a 500 ms timer; Birak undoes all of it. Those events post their
 * work to the main thread, which then runs Guncelle to rebuild labels, icons and accessibility
 * text. The timer only calls IlerlemeGuncelle, so the playback position refreshes more often than
 * the rest of the bar. When no player is registered, the bar stays hidden and every handler does
 * nothing.
 */
using HusuVakti.App.Services;
using HusuVakti.Core.Kuran;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Dispatching;

namespace HusuVakti.App.Controls;

/// <summary>
/// Kur'an okuma sayfalarının altında duran sûre oynatıcı çubuğu. Oturumu <see cref="KiraatOynatici"/>'den okur;
/// oynatıcının "durum/hazırlık değişti" olaylarıyla yenilenir, anlık konumu ise yalnızca çubuk bağlıyken çalışan
/// bir zamanlayıcıyla günceller.
/// </summary>
public partial class OynaticiCubugu : ContentView
{
    private const string OynatYolu = "M8,5 L19,12 L8,19 Z";
    private const string DuraklatYolu = "M7,5 H10.5 V19 H7 Z M13.5,5 H17 V19 H13.5 Z";
    private const string YukariYolu = "M6,15 L12,9 L18,15";
    private const string AsagiYolu = "M6,9 L12,15 L18,9";

    /// <summary>
    /// One shared converter parses the path strings once per type, so every bar reuses the same
    /// Geometry instances.
    /// </summary>
    private static readonly Microsoft.Maui.Controls.Shapes.PathGeometryConverter YolDonusturucu = new();
    private static readonly Microsoft.Maui.Controls.Shapes.Geometry OynatGeo = Yol(OynatYolu);
    private static readonly Microsoft.Maui.Controls.Shapes.Geometry DuraklatGeo = Yol(DuraklatYolu);
    private static readonly Microsoft.Maui.Controls.Shapes.Geometry YukariGeo = Yol(YukariYolu);
    private static readonly Microsoft.Maui.Controls.Shapes.Geometry AsagiGeo = Yol(AsagiYolu);

    private readonly KiraatOynatici? _oynatici;
    private IDispatcherTimer? _zamanlayici;
    private bool _bagli, _genis;
    /// <summary>
    /// The surah number and name the host page sets through BaglamAyarla, used while the player is
    /// not active.
    /// </summary>
    private int _baglamSureNo;
    private bool _bostaGoster;
    /// <summary>
    /// The last drawn progress ratio, kept so a size change can redraw the fill without asking the
    /// player again.
    /// </summary>
    private double _sonOran;
    private string _baglamSureAdi = "";
    /// <summary>
    /// -1 means no known download percent, and the label then shows a generic preparing text.
    /// </summary>
    private int _hazirlikYuzde = -1;

    public event Action? SayfaIleriIstendi;
    public event Action? SayfaGeriIstendi;
    /// <summary>
    /// Carries the target surah number, so the host page can follow a surah change.
    /// </summary>
    public event Action<int>? SureGecisIstendi;

    /// <summary>Çubuk oynatıcı etkin değilken de gösterilsin mi.</summary>
    public bool BostaGoster { get => _bostaGoster; set { _bostaGoster = value; Guncelle(); } }

    /// <summary>Açıksa okuyucu renkleri, kapalıysa marka renkleri kullanılır.</summary>
    public bool TemaliMi { get; set; } = true;

    public OynaticiCubugu()
    {
        InitializeComponent();
        // If the service is not registered this stays null, and Guncelle then keeps the bar
        // hidden.
        _oynatici = IPlatformApplication.Current?.Services.GetService<KiraatOynatici>();
        Loaded += (_, _) => Baglan();
        Unloaded += (_, _) => Birak();
        // The fill width is a fraction of the grid's actual width, so a resize redraws it with the
        // stored ratio.
        IlerlemeIzgara.SizeChanged += (_, _) => IlerlemeCiz();
        RenkleriUygula();
        Guncelle();
    }

    /// <summary>Oynatıcı etkin değilken çubuğun göstereceği sûre.</summary>
    public void BaglamAyarla(int sureNo, string sureAdi)
    {
        _baglamSureNo = sureNo;
        _baglamSureAdi = sureAdi;
        Guncelle();
    }

    private void Baglan()
    {
        // The _bagli flag keeps a repeated Loaded from subscribing the handlers twice.
        if (_bagli || _oynatici is null) return;
        _bagli = true;
        _oynatici.DurumDegisti += Oynatici_DurumDegisti;
        _oynatici.HazirlikIlerledi += Oynatici_HazirlikIlerledi;
        TemaYonetici.Degisti += Tema_Degisti;
        // The timer is created once and reused over later Loaded/Unloaded cycles. With no
        // dispatcher there is no timer, and progress then moves only when Guncelle runs.
        if (_zamanlayici is null && Application.Current?.Dispatcher is { } d)
        {
            _zamanlayici = d.CreateTimer();
            _zamanlayici.Interval = TimeSpan.FromMilliseconds(500);
            _zamanlayici.Tick += (_, _) => IlerlemeGuncelle();
        }
        _zamanlayici?.Start();
        RenkleriUygula();
        Guncelle();
    }

    private void Birak()
    {
        // Unsubscribing here means the player and TemaYonetici no longer hold references to this
        // control after it leaves the page.
        if (!_bagli || _oynatici is null) return;
        _bagli = false;
        _oynatici.DurumDegisti -= Oynatici_DurumDegisti;
        _oynatici.HazirlikIlerledi -= Oynatici_HazirlikIlerledi;
        TemaYonetici.Degisti -= Tema_Degisti;
        _zamanlayici?.Stop();
    }

    private void Tema_Degisti(object? sender, EventArgs e)
    {
        // The theme event may come from any thread, so the recolouring is posted to the main
        // thread.
        MainThread.BeginInvokeOnMainThread(RenkleriUygula);
    }

    private void Oynatici_DurumDegisti()
    {
        MainThread.BeginInvokeOnMainThread(DurumuYansit);
    }

    private void Oynatici_HazirlikIlerledi(int yapilan, int toplam)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Example: 3 of 12 done gives 25. When yapilan reaches toplam, or both are 0, it is -1
            // and the label falls back to the generic preparing text. Math.Max guards the division
            // against a zero total.
            _hazirlikYuzde = yapilan < toplam ? (int)(100d * yapilan / Math.Max(1, toplam)) : -1;
            Guncelle();
        });
    }

    private void DurumuYansit()
    {
        // Clearing the percent once preparation ends means the next preparation starts at the
        // generic text, not at an old percentage.
        if (_oynatici?.Durum != OynaticiDurumu.Yukleniyor) _hazirlikYuzde = -1;
        Guncelle();
    }

    private static Microsoft.Maui.Controls.Shapes.Geometry Yol(string veri)
        => (Microsoft.Maui.Controls.Shapes.Geometry)YolDonusturucu.ConvertFromInvariantString(veri)!;

    private void RenkleriUygula()
    {
        // Setting TemaliMi does not recolour the bar by itself. The choice takes effect at the
        // next RenkleriUygula, which runs on Loaded or on a theme change.
        var renkler = TemaliMi ? CubukRenkleri.Okuyucu() : CubukRenkleri.Marka();
        Resources["CubukZemin"] = renkler.Zemin;
        Resources["CubukYazi"] = renkler.Yazi;
        Resources["CubukDolgu"] = renkler.Dolgu;
        Resources["CubukCizgi"] = renkler.Cizgi;
        // The Tekrar button's colours are set directly rather than through DynamicResource, so
        // they have to be worked out again after the resources change.
        TekrarGorselGuncelle();
    }

    private void Guncelle()
    {
        if (_oynatici is null) { IsVisible = false; return; }
        var etkin = _oynatici.Etkin;
        IsVisible = etkin || _bostaGoster;
        var sureNo = MevcutSure();

        // While active, the player's surah name wins unless it is empty, in which case the context
        // name set by BaglamAyarla is used.
        var sureAdi = etkin && _oynatici.SureAdi.Length > 0 ? _oynatici.SureAdi : _baglamSureAdi;
        var etiket = etkin
            ? OynaticiCubukMantigi.CalanEtiketi(sureAdi, _oynatici.CalanAyet)
            : sureAdi.Length > 0 ? sureAdi : "Sûreyi dinle";
        if (_oynatici.Durum == OynaticiDurumu.Yukleniyor)
            etiket += _hazirlikYuzde >= 0 ? $" · indiriliyor %{_hazirlikYuzde}" : " · hazırlanıyor…";
        CalanEtiketi.Text = etiket;
        SemanticProperties.SetDescription(CalanEtiketi, etkin ? "Çalan: " + etiket : etiket);

        // The preparing state counts as playing, so the button shows the pause shape; pressing it
        // in that state cancels through Durdur, as Oynat_Clicked shows.
        bool oynar = _oynatici.Durum is OynaticiDurumu.Yukleniyor or OynaticiDurumu.Caliyor;
        var oynatAciklamasi = _oynatici.Durum switch
        {
            OynaticiDurumu.Caliyor => "Duraklat",
            OynaticiDurumu.Yukleniyor => "Hazırlanıyor, iptal et",
            OynaticiDurumu.Duraklatildi => "Devam et",
            _ => "Sûreyi oynat",
        };
        // The compact and expanded play buttons share one state and always show the same geometry.
        OynatSimgesi.Data = DetayOynatSimgesi.Data = oynar ? DuraklatGeo : OynatGeo;
        SemanticProperties.SetDescription(OynatButonu, oynatAciklamasi);
        SemanticProperties.SetDescription(DetayOynatButonu, oynatAciklamasi);
        SureDugmeleriGuncelle(sureNo);

        var uyku = OynaticiCubukMantigi.UykuMetni(_oynatici.UykuKipi, _oynatici.UykuKalan);
        UykuGostergesi.IsVisible = uyku.Length > 0;
        UykuGostergesi.Text = "☾ " + uyku;
        var uykuAciklamasi = OynaticiCubukMantigi.UykuAciklamasi(_oynatici.UykuKipi, _oynatici.UykuKalan);
        SemanticProperties.SetDescription(UykuGostergesi, uykuAciklamasi);
        UykuButonu.Text = uyku.Length > 0 ? "☾ " + uyku : "☾ Uyku";
        SemanticProperties.SetDescription(UykuButonu, uykuAciklamasi + (uyku.Length > 0 ? ", değiştir" : ", ayarla"));

        var hizMetni = OynaticiCubukMantigi.HizMetni(_oynatici.Hiz);
        HizButonu.Text = $"Hız {hizMetni}";
        SemanticProperties.SetDescription(HizButonu, $"Oynatma hızı {hizMetni}, değiştir");
        TekrarGorselGuncelle();
        IlerlemeGuncelle();
    }

    /// <summary>
    /// İlk ve son sûrede önceki / sonraki sûre düğmesi kapanır; durdurma yalnız oynatıcı etkinken
    /// bir iş görür.
    /// </summary>
    private void SureDugmeleriGuncelle(int sureNo)
    {
        OncekiSureButonu.IsEnabled = SureGezinme.Onceki(sureNo) is not null;
        SonrakiSureButonu.IsEnabled = SureGezinme.Sonraki(sureNo) is not null;
        DurdurButonu.IsEnabled = _oynatici?.Etkin == true;
    }

    private void TekrarGorselGuncelle()
    {
        var acik = _oynatici?.Tekrar ?? false;
        // These reads depend on RenkleriUygula having written all four colour keys into Resources,
        // which the constructor does first.
        var yazi = (Color)Resources["CubukYazi"];
        var zemin = (Color)Resources["CubukZemin"];
        var dolgu = (Color)Resources["CubukDolgu"];
        TekrarButonu.BackgroundColor = acik ? dolgu : Colors.Transparent;
        TekrarButonu.TextColor = acik ? zemin : yazi;
        SemanticProperties.SetDescription(TekrarButonu, acik ? "Tekrar: açık, kapat" : "Tekrar: kapalı, aç");
    }

    private void IlerlemeGuncelle()
    {
        // While the bar is hidden, timer ticks return at once.
        if (_oynatici is null || !IsVisible) return;
        if (!_oynatici.Etkin)
        {
            ZamanEtiketi.Text = "";
            IlerlemeDolgu.WidthRequest = 0;
            return;
        }
        var (alt, ust) = _oynatici.IlerlemeAraligi;
        var konum = _oynatici.Konum.TotalSeconds;
        var oran = OynaticiCubukMantigi.IlerlemeOrani(konum, alt, ust);
        // Example: alt 30, ust 150, konum 90 gives ZamanMetni(60 s) / ZamanMetni(120 s). An empty
        // or reversed range leaves the time label blank.
        ZamanEtiketi.Text = ust > alt
            ? OynaticiCubukMantigi.ZamanMetni(TimeSpan.FromSeconds(Math.Max(0, konum - alt))) + " / "
              + OynaticiCubukMantigi.ZamanMetni(TimeSpan.FromSeconds(ust - alt))
            : "";
        // The ratio is truncated, so 0.375 is read out as 37.
        SemanticProperties.SetDescription(IlerlemeIzgara, $"Oynatma ilerlemesi yüzde {(int)(oran * 100)}");
        IlerlemeCiz(oran);
    }

    private void IlerlemeCiz(double? oran = null)
    {
        // With no argument, as in the SizeChanged handler, the last ratio is reused; with one, it
        // is stored first.
        _sonOran = oran ?? _sonOran;
        var genislik = IlerlemeIzgara.Width;
        // Example: width 300 and ratio 0.4 give 120. Before the first layout the width is not yet
        // positive, so the fill stays at 0.
        IlerlemeDolgu.WidthRequest = genislik > 0 ? Math.Max(0, genislik * _sonOran) : 0;
    }

    private int MevcutSure()
    {
        if (_oynatici is null) return 0;
        if (_oynatici.Etkin && _oynatici.SureNo > 0) return _oynatici.SureNo;
        // With no context surah set, the player's number is used even while inactive, so this can
        // return 0.
        return _baglamSureNo <= 0 ? _oynatici.SureNo : _baglamSureNo;
    }

    private async void Oynat_Clicked(object? sender, EventArgs e)
    {
        if (_oynatici is null) return;
        try
        {
            switch (_oynatici.Durum)
            {
                case OynaticiDurumu.Caliyor:
                    _oynatici.Duraklat();
                    return;
                case OynaticiDurumu.Duraklatildi:
                    _oynatici.Devam();
                    return;
                case OynaticiDurumu.Yukleniyor:
                    _oynatici.Durdur();
                    return;
                default:
                    await OynatmaBildirimIzni.BirKezIsteAsync();
                    // The context surah comes first; otherwise the player's number, raised to at
                    // least 1.
                    var sureNo = _baglamSureNo > 0 ? _baglamSureNo : Math.Max(1, _oynatici.SureNo);
                    await _oynatici.SureCalAsync(sureNo);
                    return;
            }
        }
        catch (Exception)
        {
        }
    }

    private async void GeriSar_Clicked(object? sender, EventArgs e) => await SarAsync(-10);

    private async void IleriSar_Clicked(object? sender, EventArgs e) => await SarAsync(10);

    private async Task SarAsync(double saniye)
    {
        try
        {
            if (_oynatici is not null) await _oynatici.SarAsync(saniye);
        }
        catch (Exception)
        {
        }
    }

    private async void OncekiSure_Clicked(object? sender, EventArgs e) => await SureGecAsync(-1);

    private async void SonrakiSure_Clicked(object? sender, EventArgs e) => await SureGecAsync(1);

    private async Task SureGecAsync(int yon)
    {
        if (_oynatici is null) return;
        try
        {
            // When SureHedefi gives no target, the tap does nothing.
            if (OynaticiCubukMantigi.SureHedefi(MevcutSure(), yon) is not { } hedef) return;
            if (_oynatici.Etkin)
            {
                // Playback of the target surah starts before the host is told, so the page can
                // follow without holding up the start; only then is the call awaited.
                var calma = _oynatici.SureCalAsync(hedef);
                SureGecisIstendi?.Invoke(hedef);
                await calma;
                return;
            }
            // While inactive, only the host is told, and nothing starts playing.
            SureGecisIstendi?.Invoke(hedef);
        }
        catch (Exception)
        {
        }
    }

    private void SayfaIleri_Clicked(object? sender, EventArgs e) => SayfaIleriIstendi?.Invoke();

    private void SayfaGeri_Clicked(object? sender, EventArgs e) => SayfaGeriIstendi?.Invoke();

    private void Hiz_Clicked(object? sender, EventArgs e) => _oynatici?.HizDegistir();

    private void Tekrar_Clicked(object? sender, EventArgs e) => _oynatici?.TekrarDegistir();

    private void Durdur_Clicked(object? sender, EventArgs e) => _oynatici?.Durdur();

    private async void Uyku_Clicked(object? sender, EventArgs e)
    {
        if (_oynatici is null) return;
        try
        {
            // Falls back to the first application window when this view is not yet attached to a
            // window.
            var sayfa = Window?.Page ?? Application.Current?.Windows.FirstOrDefault()?.Page;
            if (sayfa is null) return;
            var secim = await sayfa.DisplayActionSheetAsync(
                "Uyku zamanlayıcısı",
                "Vazgeç",
                _oynatici.UykuKipi != UykuKipi.Kapali ? "Zamanlayıcıyı iptal et" : null,
                "15 dakika", "30 dakika", "60 dakika", "Sûre bitince dur");
            switch (secim)
            {
                case "15 dakika": _oynatici.UykuBaslat(TimeSpan.FromMinutes(15)); break;
                case "30 dakika": _oynatici.UykuBaslat(TimeSpan.FromMinutes(30)); break;
                case "60 dakika": _oynatici.UykuBaslat(TimeSpan.FromMinutes(60)); break;
                case "Sûre bitince dur": _oynatici.UykuSureSonundaDur(); break;
                case "Zamanlayıcıyı iptal et": _oynatici.UykuIptal(); break;
            }
        }
        catch (Exception)
        {
        }
    }

    private void Genislet_Clicked(object? sender, EventArgs e)
    {
        _genis = !_genis;
        Detay.IsVisible = _genis;
        // 16 while expanded and 34 while compact, the second matching the XAML's starting shape.
        Kapsul.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(_genis ? 16 : 34) };
        GenisletSimgesi.Data = _genis ? AsagiGeo : YukariGeo;
        SemanticProperties.SetDescription(GenisletButonu, _genis ? "Oynatıcıyı daralt" : "Oynatıcıyı genişlet");
    }
}
