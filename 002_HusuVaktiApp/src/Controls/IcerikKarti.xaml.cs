/*
 * Shows one random verse, hadith or prayer taken from an injected provider, with the kind chosen
 * by buttons or fixed once by the host. Every path ends in Goster: the three kind buttons,
 * refresh, SaglayiciBagla and SabitTurAyarla. Goster records the kind in _sonTur, so a later
 * refresh or a new provider re-runs the same kind. The provider and a fixed kind may be set in
 * either order; content appears once both are present.
 */
using Microsoft.Maui.Controls.Xaml;
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Models;

namespace HusuVakti.App.Controls;

/// <summary>
/// Üç-seçenek içerik kartı (Ayet / Hadis / Dua). Seçenek modu: kullanıcı
/// butonlardan bir tür seçer, kart o türden rastgele bir içerik gösterir.
/// Sabit mod: <see cref="SabitTurAyarla"/> çağrılırsa buton satırı
/// gizlenir ve kart yalnız o türü rastgele gösterir.
/// Seçili buton altın çerçeve alır.
/// </summary>
public partial class IcerikKarti : ContentView
{
    /// <summary>
    /// Null until SaglayiciBagla runs; while null, Goster always ends in the placeholder branch.
    /// </summary>
    private IIcerikSaglayici? _saglayici;
    /// <summary>
    /// Null until a kind is first shown, so refresh and rebinding do nothing before that.
    /// </summary>
    private IcerikTuru? _sonTur;
    /// <summary>
    /// Set only by SabitTurAyarla and never cleared, so the button row stays hidden and
    /// unhighlighted from then on.
    /// </summary>
    private bool _sabitMod;

    // Seçili / seçilmemiş buton kenar renkleri — Application.Resources'tan
    // ilk kullanımda okunur ve önbelleğe alınır.
    private Color? _aktifKenar;
    private Color? _pasifKenar;

    public IcerikKarti()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Sağlayıcıyı bağlar; daha önce bir tür gösterildiyse
    /// o tür yeni içerikle yeniden kurulur (mod/dil değişimi).
    /// </summary>
    public void SaglayiciBagla(IIcerikSaglayici saglayici)
    {
        _saglayici = saglayici;
        if (_sonTur is { } tur)
            Goster(tur);
    }

    /// <summary>
    /// Yoğun mod: padding küçülür, fontlar düşer; buton satırının
    /// davranışı değişmez.
    /// </summary>
    public void Kompaktlastir()
    {
        // Shrinks the markup defaults, for example padding from 20,16 to 12,10 and Arabic text
        // from 22 to 18.
        KartGovdesi.Padding = new Thickness(12, 10);
        PlaceholderEtiketi.FontSize = 12;
        MetinEtiketi.FontSize = 12;
        ArapcaEtiketi.FontSize = 18;
        OkunusEtiketi.FontSize = 11;
    }

    /// <summary>
    /// Bu kartı o tek türe bağlar: buton satırı gizlenir, rozet görünür,
    /// sağlayıcı bağlıysa o tür hemen rastgele gösterilir, ↻ etkinleşir.
    /// </summary>
    public void SabitTurAyarla(IcerikTuru tur)
    {
        _sabitMod = true;
        _sonTur = tur;
        ButonSatiri.IsVisible = false;
        TurBaslik.Text = TurkceBaslik(tur);
        TurBaslik.IsVisible = true;
        // Enabled even without a provider; pressing it then shows the placeholder.
        YenileButon.IsEnabled = true;
        if (_saglayici is not null)
            Goster(tur);
    }

    private void Ayet_Clicked(object? sender, EventArgs e) => Goster(IcerikTuru.Ayet);
    private void Hadis_Clicked(object? sender, EventArgs e) => Goster(IcerikTuru.Hadis);
    private void Dua_Clicked(object? sender, EventArgs e) => Goster(IcerikTuru.Dua);

    /// <summary>Aynı türden yenisi.</summary>
    private void Yenile_Clicked(object? sender, EventArgs e)
    {
        if (_sonTur is { } tur)
            Goster(tur);
    }

    private void Goster(IcerikTuru tur)
    {
        _sonTur = tur;
        YenileButon.IsEnabled = true;
        // Seçili butonu vurgula; sabit modda buton satırı gizli — atlanır.
        if (!_sabitMod)
            SeciliButonuVurgula(tur);

        // Any kind other than Ayet or Hadis falls through to a prayer, which matches the Dua label
        // in TurkceBaslik.
        var item = tur switch
        {
            IcerikTuru.Ayet => _saglayici?.RastgeleAyet(),
            IcerikTuru.Hadis => _saglayici?.RastgeleHadis(),
            _ => _saglayici?.RastgeleDua(),
        };
        // Reached when no provider is bound or the provider returned nothing. Every content label
        // is hidden so text from an earlier item cannot linger.
        if (item is null)
        {
            PlaceholderEtiketi.Text = tur switch
            {
                IcerikTuru.Ayet => "Doğrulanmış ayet yakında eklenecek.",
                IcerikTuru.Hadis => "Doğrulanmış hadis yakında eklenecek.",
                _ => "Doğrulanmış dua yakında eklenecek.",
            };
            PlaceholderEtiketi.IsVisible = true;
            ArapcaEtiketi.IsVisible = false;
            OkunusEtiketi.IsVisible = false;
            MetinEtiketi.IsVisible = false;
            KaynakEtiketi.IsVisible = false;
            return;
        }

        PlaceholderEtiketi.IsVisible = false;

        ArapcaEtiketi.Text = item.ArapcaMetin ?? "";
        ArapcaEtiketi.IsVisible = !string.IsNullOrWhiteSpace(item.ArapcaMetin);

        OkunusEtiketi.Text = item.Okunus ?? "";
        // Transliteration is never shown for a hadith, even when the item carries one.
        OkunusEtiketi.IsVisible = tur != IcerikTuru.Hadis
            && !string.IsNullOrWhiteSpace(item.Okunus);

        MetinEtiketi.Text = item.Metin ?? "";
        MetinEtiketi.IsVisible = !string.IsNullOrWhiteSpace(item.Metin);

        // Each label is shown only when its field has non-blank text, so missing parts collapse
        // instead of leaving gaps.
        KaynakEtiketi.Text = item.Kaynak;
        KaynakEtiketi.IsVisible = !string.IsNullOrWhiteSpace(item.Kaynak);
    }

    private void SeciliButonuVurgula(IcerikTuru tur)
    {
        // Uygulama kaynak sözlüğünden; ilk erişimde önbelleğe alınır.
        _aktifKenar ??= (Color)Application.Current!.Resources["BrandGold"];
        _pasifKenar ??= (Color)Application.Current!.Resources["BrandBorder"];

        var secili = tur switch
        {
            IcerikTuru.Ayet => AyetButon,
            IcerikTuru.Hadis => HadisButon,
            _ => DuaButon,
        };

        // Exactly one button gets the gold border; the other two are reset, which clears the
        // previous choice.
        foreach (var btn in new[] { AyetButon, HadisButon, DuaButon })
            btn.BorderColor = btn == secili ? _aktifKenar : _pasifKenar;
    }

    private static string TurkceBaslik(IcerikTuru tur) => tur switch
    {
        IcerikTuru.Ayet => "AYET",
        IcerikTuru.Hadis => "HADİS",
        _ => "DUA",
    };
}
