/*
 * Shows and edits the user's own count of missed prayers for each active daily prayer, and saves
 * after every change through NamazTakibi. Yenile builds one row per active prayer with a minus
 * button, a numeric entry, a plus button and a made-up button, and keeps each row's entry and
 * button so later updates can reach them. Every edit, whether stepped, typed or marked as made up,
 * goes through KaydetVeGoster, which saves, shows any save error and refreshes the total and the
 * button states. The _guncelleniyor flag is set while code itself changes a control, so the events
 * this fires do not save again.
 */
using HusuVakti.App.Services;
using HusuVakti.Core.Namaz;

namespace HusuVakti.App.Pages;

/// <summary>
/// Kaza takibi ekranı.
///
/// Kaza borcu kendiliğinden eklenmez; borcu kullanıcı kendisi yazar ya da
/// adım düğmeleriyle değiştirir, "Kıldım" borçtan bir düşer.
/// </summary>
public partial class KazaSayfasi : ContentPage
{
    /// <summary>
    /// Used for the total's thousands grouping and for the day and month names in the week grid.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr = new("tr-TR");

    private readonly NamazTakibi _namaz;

    /// <summary>
    /// Rebuilt on every Yenile, so it only ever holds the prayers currently shown; KaydetVeGoster
    /// and OzetiGuncelle find a prayer's controls here.
    /// </summary>
    private readonly Dictionary<FarzVakti, (Entry kutu, Button kildim)> _satirlar = new();
    /// <summary>
    /// True only while code writes to the switch or an entry box; BorcYazildi and Vitir_Toggled
    /// return early while it is set.
    /// </summary>
    private bool _guncelleniyor;

    public KazaSayfasi(NamazTakibi namaz)
    {
        InitializeComponent();
        _namaz = namaz;
    }

    /// <summary>
    /// Any value not listed, including the night prayer, falls through to "Vitir".
    /// </summary>
    private static string Ad(FarzVakti v) => v switch
    {
        FarzVakti.Sabah => "Sabah",
        FarzVakti.Ogle  => "Öğle",
        FarzVakti.Ikindi => "İkindi",
        FarzVakti.Aksam => "Akşam",
        FarzVakti.Yatsi => "Yatsı",
        _ => "Vitir",
    };

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Setting IsToggled fires Toggled, and the flag stops Vitir_Toggled from saving a value
        // that came from storage.
        _guncelleniyor = true;
        VitirAnahtari.IsToggled = _namaz.Defter.VitirAcik;
        _guncelleniyor = false;
        Yenile();
    }

    private void Yenile()
    {
        // Each key must exist in the app resources and hold a Color, or the cast throws.
        var k = Application.Current!.Resources;
        var kart = (Color)k["BrandNavyCard"];
        var sinir = (Color)k["BrandBorder"];
        var altin = (Color)k["BrandGoldLight"];
        var krem = (Color)k["BrandCream"];

        // The rows are rebuilt from scratch, so turning the night prayer on or off adds or removes
        // its row.
        VakitListesi.Children.Clear();
        _satirlar.Clear();

        foreach (var vakit in _namaz.Defter.AktifVakitler)
        {
            var ad = Ad(vakit);

            // Text is set here, before TextChanged is attached, so filling the box with the stored
            // count does not trigger a save.
            var kutu = new Entry
            {
                Keyboard = Microsoft.Maui.Keyboard.Numeric,
                HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center,
                FontSize = 20,
                HeightRequest = 48,
                WidthRequest = 60,
                TextColor = altin,
                BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent,
                Text = _namaz.Kaza.Borc(vakit).ToString(System.Globalization.CultureInfo.InvariantCulture),
                AutomationId = $"kazaBorc{vakit}",
            };
            SemanticProperties.SetDescription(kutu, ad + " kaza borcu");
            kutu.TextChanged += (_, e) => BorcYazildi(vakit, e.NewTextValue);

            var kildim = new Button
            {
                Text = "Kıldım",
                HeightRequest = 48,
                CornerRadius = 10,
                FontSize = 14,
                Padding = new Microsoft.Maui.Thickness(12, 0),
                BackgroundColor = (Color)k["BrandGold"],
                TextColor = (Color)k["BrandNavy"],
                AutomationId = $"kazaKildim{vakit}",
            };
            SemanticProperties.SetDescription(kildim, ad + " kazası kılındı, borçtan bir düş");
            kildim.Clicked += (_, _) => KazaKildim(vakit);

            VakitListesi.Children.Add(new Border
            {
                BackgroundColor = kart,
                Stroke = sinir,
                StrokeThickness = 1,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new Microsoft.Maui.CornerRadius(12) },
                Padding = new Microsoft.Maui.Thickness(14, 8),
                Content = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(Microsoft.Maui.GridLength.Star),
                        new ColumnDefinition(Microsoft.Maui.GridLength.Auto),
                        new ColumnDefinition(Microsoft.Maui.GridLength.Auto),
                        new ColumnDefinition(Microsoft.Maui.GridLength.Auto),
                        new ColumnDefinition(Microsoft.Maui.GridLength.Auto),
                    },
                    ColumnSpacing = 6,
                    Children =
                    {
                        new Label { Text = ad, TextColor = krem, FontSize = 16, VerticalOptions = LayoutOptions.Center },
                        StepButonu("−", ad + " borcunu azalt", () => Adim(vakit, -1), 1, k),
                        Sutuna(kutu, 2),
                        StepButonu("+", ad + " borcunu artır", () => Adim(vakit, 1), 3, k),
                        Sutuna(kildim, 4),
                    },
                },
            });
            // A prayer appears once in AktifVakitler, so each key is written once per rebuild.
            _satirlar[vakit] = (kutu, kildim);
        }

        OzetiGuncelle();
        HaftayiCiz(krem, altin, (Color)k["BrandMuted"]);
    }

    private static View Sutuna(View v, int sutun)
    {
        Grid.SetColumn(v, sutun);
        return v;
    }

    /// <summary>Borcu bir artıran ya da azaltan adım düğmesi.</summary>
    private static Button StepButonu(string metin, string aciklama, Action tikla, int sutun,
        ResourceDictionary k)
    {
        var btn = new Button
        {
            Text = metin, WidthRequest = 48, HeightRequest = 48, CornerRadius = 10,
            Padding = new Microsoft.Maui.Thickness(0), FontSize = 20,
            BackgroundColor = (Color)k["BrandNavy"],
            TextColor = (Color)k["BrandGoldLight"],
            BorderColor = (Color)k["BrandBorder"], BorderWidth = 1,
        };
        SemanticProperties.SetDescription(btn, aciklama);
        btn.Clicked += (_, _) => tikla();
        Grid.SetColumn(btn, sutun);
        return btn;
    }

    // ---------------------------------------------------------------- Eylemler

    private void Adim(FarzVakti vakit, int yon)
    {
        // Each press changes the count by exactly one; the box is then rewritten from the stored
        // value, not from its own text.
        if (yon > 0) _namaz.Kaza.Artir(vakit, 1);
        else _namaz.Kaza.Azalt(vakit, 1);
        KaydetVeGoster(vakit, kutuyuYenile: true);
    }

    private void KazaKildim(FarzVakti vakit)
    {
        _namaz.Kaza.KazaKildim(vakit);
        KaydetVeGoster(vakit, kutuyuYenile: true);
    }

    private void BorcYazildi(FarzVakti vakit, string? metin)
    {
        if (_guncelleniyor) return;
        // An emptied box counts as zero, so clearing it sets that prayer's count to 0.
        if (string.IsNullOrWhiteSpace(metin))
        {
            _namaz.Kaza.Ayarla(vakit, 0);
        }
        else if (int.TryParse(metin, System.Globalization.NumberStyles.None,
                              System.Globalization.CultureInfo.InvariantCulture, out var n))
        {
            _namaz.Kaza.Ayarla(vakit, n);
        }
        else
        {
            // Input that cannot be parsed is not saved; the stored count stays as it was while the
            // box keeps the typed text.
            return;
        }
        // The box is not rewritten here, so the text the user is typing is never replaced while
        // they type.
        KaydetVeGoster(vakit, kutuyuYenile: false);
    }

    private void KaydetVeGoster(FarzVakti vakit, bool kutuyuYenile)
    {
        // Only IOException and UnauthorizedAccessException are caught; the change stays in memory
        // and the message says so, and any other exception passes through.
        try { _namaz.Kaydet(); HataMetni.Text = ""; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Gunluk.Hata("namaz", ex, "kayıt hatası");
            HataMetni.Text = "Kaydedilemedi; değişiklik bu açılışta geçerli.";
        }

        // Kutu koddan güncellenirken BorcYazildi yeniden kaydetmesin.
        if (kutuyuYenile && _satirlar.TryGetValue(vakit, out var s))
        {
            _guncelleniyor = true;
            s.kutu.Text = _namaz.Kaza.Borc(vakit).ToString(System.Globalization.CultureInfo.InvariantCulture);
            _guncelleniyor = false;
        }
        OzetiGuncelle();
    }

    private void OzetiGuncelle()
    {
        var k = Application.Current!.Resources;
        // Only active prayers are summed, so a stored night-prayer count is left out while it is
        // turned off; with tr-TR, 1234 is shown as "1.234".
        ToplamMetin.Text = _namaz.Kaza.Toplam(_namaz.Defter.AktifVakitler).ToString("N0", Tr);
        SemanticProperties.SetDescription(ToplamMetin, "Toplam kaza borcu " + ToplamMetin.Text);

        foreach (var (vakit, (_, kildim)) in _satirlar)
        {
            // The made-up button is enabled only while the count is above zero, for example at 1
            // but not at 0.
            var borcVar = _namaz.Kaza.Borc(vakit) > 0;
            kildim.IsEnabled = borcVar;
            kildim.BackgroundColor = borcVar ? (Color)k["BrandGold"] : (Color)k["BrandNavyCard"];
            kildim.TextColor = borcVar ? (Color)k["BrandNavy"] : (Color)k["BrandMuted"];
        }
    }

    private void HaftayiCiz(Color krem, Color altin, Color sessiz)
    {
        HaftaIzgarasi.Children.Clear();
        // Each cell goes into column i, and the grid declares seven columns.
        var gunler = _namaz.Defter.Son7Gun();
        for (var i = 0; i < gunler.Count; i++)
        {
            var g = gunler[i];
            // A day is marked in gold only when every prayer was done on time, for example 5/5 but
            // not 4/5.
            var tam = g.Kilinan == g.Toplam;
            var hucre = new VerticalStackLayout
            {
                Spacing = 2,
                Children =
                {
                    new Label { Text = g.Gun.ToDateTime(default).ToString("ddd", Tr),
                                TextColor = sessiz, FontSize = 11,
                                HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center },
                    new Label { Text = $"{g.Kilinan}/{g.Toplam}",
                                TextColor = tam ? altin : krem,
                                FontSize = 15, FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold,
                                HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center },
                },
            };
            SemanticProperties.SetDescription(hucre,
                $"{g.Gun.ToString("d MMMM", Tr)}: {g.Toplam} vakitten {g.Kilinan} tanesi vaktinde kılındı");
            Grid.SetColumn(hucre, i);
            HaftaIzgarasi.Children.Add(hucre);
        }
    }

    private void Vitir_Toggled(object sender, ToggledEventArgs e)
    {
        if (_guncelleniyor) return;
        // Skips saving when the switch already matches the stored setting.
        if (_namaz.Defter.VitirAcik == e.Value) return;
        _namaz.Defter.VitirAcik = e.Value;
        try { _namaz.Kaydet(); HataMetni.Text = ""; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Gunluk.Hata("namaz", ex, "kayıt hatası");
            HataMetni.Text = "Kaydedilemedi; değişiklik bu açılışta geçerli.";
        }
        // The page is rebuilt rather than updated, because the list of active prayers, and so the
        // rows and the total, depend on VitirAcik.
        Yenile();
    }
}
