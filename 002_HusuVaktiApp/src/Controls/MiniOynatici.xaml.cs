/*
 * Mirrors the shared recitation player onto a small bar: while loaded it listens to the player's
 * state-change event and redraws on the main thread, hiding itself whenever the player is absent
 * or inactive. Buttons pause, resume or stop the player, and tapping the body navigates through
 * Shell to the chapter and verse being played. Unloading drops the subscription so the player does
 * not keep the bar alive.
 */
using HusuVakti.Core.Kuran;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Shapes;

namespace HusuVakti.App.Controls;

public partial class MiniOynatici : ContentView
{
    static readonly PathGeometryConverter YolDonusturucu = new();
    /// <summary>
    /// Parsed once and shared by all instances; the play button swaps between these two shapes.
    /// </summary>
    static readonly Geometry OynatGeo = (Geometry)YolDonusturucu.ConvertFromInvariantString("M8,5 L19,12 L8,19 Z")!;
    static readonly Geometry DuraklatGeo =
        (Geometry)YolDonusturucu.ConvertFromInvariantString("M7,5 H10.5 V19 H7 Z M13.5,5 H17 V19 H13.5 Z")!;

    readonly Services.KiraatOynatici? _oynatici;
    /// <summary>
    /// Stops a repeated Loaded from subscribing twice and an Unloaded before Loaded from
    /// unsubscribing.
    /// </summary>
    bool _bagli;

    public MiniOynatici()
    {
        InitializeComponent();
        // Null when no player is registered; every handler then does nothing and the bar stays
        // hidden.
        _oynatici = IPlatformApplication.Current?.Services.GetService<Services.KiraatOynatici>();
        var renkler = CubukRenkleri.Marka();
        // Replaces the XAML default colours, and the DynamicResource bindings pick up the new
        // values.
        Resources["CubukZemin"] = renkler.Zemin;
        Resources["CubukYazi"] = renkler.Yazi;
        Resources["CubukDolgu"] = renkler.Dolgu;
        Resources["CubukCizgi"] = renkler.Cizgi;
        Loaded += (_, _) => Baglan();
        Unloaded += (_, _) => Birak();
        Guncelle();
    }

    void Baglan()
    {
        if (_bagli || _oynatici is null) return;
        _bagli = true;
        _oynatici.DurumDegisti += Oynatici_DurumDegisti;
        Guncelle();
    }

    void Birak()
    {
        if (!_bagli || _oynatici is null) return;
        _bagli = false;
        _oynatici.DurumDegisti -= Oynatici_DurumDegisti;
    }

    /// <summary>
    /// The event may be raised off the UI thread, so the redraw is marshalled there.
    /// </summary>
    void Oynatici_DurumDegisti() =>
        MainThread.BeginInvokeOnMainThread(Guncelle);

    void Guncelle()
    {
        if (_oynatici is null || !_oynatici.Etkin)
        {
            IsVisible = false;
            return;
        }
        IsVisible = true;
        var etiket = OynaticiCubukMantigi.CalanEtiketi(_oynatici.SureAdi, _oynatici.CalanAyet);
        CalanEtiketi.Text = etiket;
        // Preparing counts as playing, so the button shows pause while loading.
        var oynatiyor = _oynatici.Durum is OynaticiDurumu.Caliyor or OynaticiDurumu.Yukleniyor;
        DurumEtiketi.Text = _oynatici.Durum switch
        {
            OynaticiDurumu.Yukleniyor => "Hazırlanıyor…",
            OynaticiDurumu.Caliyor => "Dinleniyor",
            _ => "Duraklatıldı",
        };
        OynatSimgesi.Data = oynatiyor ? DuraklatGeo : OynatGeo;
        SemanticProperties.SetDescription(OynatButonu, oynatiyor ? "Duraklat" : "Devam et");
        SemanticProperties.SetDescription(GovdeButonu, "Çalan yere dön: " + etiket);
    }

    void Oynat_Clicked(object? sender, EventArgs e)
    {
        if (_oynatici is null) return;
        switch (_oynatici.Durum)
        {
            case OynaticiDurumu.Caliyor:
                _oynatici.Duraklat();
                break;
            case OynaticiDurumu.Duraklatildi:
                _oynatici.Devam();
                break;
            case OynaticiDurumu.Yukleniyor:
                // Yükleme takılı kalırsa kullanıcı çıkabilsin.
                _oynatici.Durdur();
                break;
        }
    }

    void Durdur_Clicked(object? sender, EventArgs e) =>
        _oynatici?.Durdur();

    async void Govde_Clicked(object? sender, EventArgs e)
    {
        if (_oynatici is null || _oynatici.SureNo < 1) return;
        try
        {
            // A verse of 0 becomes 1, so chapter 2 gives the route kuran?sure=2&ayet=1.
            var ayet = Math.Max(1, _oynatici.CalanAyet);
            await Shell.Current.GoToAsync(
                $"kuran?sure={_oynatici.SureNo}&ayet={ayet}");
        }
        catch (Exception)
        {
            // Rota kaydı/rota değişimi sürerken dokunuş yutulur.
        }
    }
}
