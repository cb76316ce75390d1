/*
 * Shows the user's remembrance phrases and prayer sequences as tappable cards, along with today's
 * total and streak. A section of ready-made entries is filled in asynchronously. Everything is
 * read from the shared ZikirServisi, and each list is rebuilt from scratch on every Yenile call.
 * Adding a ready-made entry saves at once and calls Yenile, so the new entry moves into the user's
 * list and disappears from the ready-made section.
 */
using HusuVakti.App.Services;
using HusuVakti.Core.Kuran;
using HusuVakti.Core.Zikir;

namespace HusuVakti.App.Pages;

/// <summary>
/// Zikir ekranının ilk sayfası. Buradan zikir ve tesbihatlara dokunulur,
/// yeni ekle, düzenle, sil akışına geçilir.
/// </summary>
public partial class ZikirListesiSayfasi : ContentPage
{
    private readonly KuranSaglayiciFabrikasi _kuranFabrika;
    private IReadOnlyList<Core.Kuran.Sure>? _sureler;
    /// <summary>
    /// Holds the one surah load started for this page instance, so showing the page again does not
    /// start a second load.
    /// </summary>
    private Task? _sureYukleme;
    private readonly ZikirServisi _servis;
    private readonly DuaServisiFabrikasi _duaFabrika;
    private readonly HazirZikirSaglayici _hazir;
    /// <summary>
    /// Counts ready-made section refreshes; only the most recent refresh may change the section.
    /// </summary>
    private int _hazirIstek;
    private string? _duzenlenenZikirId;
    private string? _duzenlenenTesbihatId;
    private int? _seciliDuaId;
    private IReadOnlyList<Core.Hadisler.Hadis>? _duaTumu;
    private const int DuaListeEnCok = 60;
    private const int OnizlemeEnCok = 10;
    private const string HedefOzel = "Özel…";
    private const string HedefSinirsiz = "Sınırsız";
    private const string HazirTesbihatAdi = "Namaz tesbihatı";
    private IReadOnlyList<Zikir> _zikirSecenekleri = [];
    /// <summary>
    /// Each pair holds the picker and count entry for one sequence step row.
    /// </summary>
    private readonly List<(Picker Esas, Entry Sayi)> _adimSatirlari = [];

    public ZikirListesiSayfasi(ZikirServisi servis, DuaServisiFabrikasi duaFabrika,
        HazirZikirSaglayici hazir, KuranSaglayiciFabrikasi kuranFabrika)
    {
        InitializeComponent();
        _kuranFabrika = kuranFabrika;
        _servis = servis;
        _duaFabrika = duaFabrika;
        _hazir = hazir;
        // Target picker options are the preset values formatted for the current culture, followed
        // by the custom and unlimited choices in that order.
        var secenekler = ZikirHedefleri.Hazirlar.Select(h =>
            h.ToString(System.Globalization.CultureInfo.CurrentCulture)).ToList();
        secenekler.Add(HedefOzel);
        secenekler.Add(HedefSinirsiz);
        HedefSecici.ItemsSource = secenekler;
        // Keeps content near 560 wide on wide windows. A 1000-wide window gives padding of
        // (1000-560)/2 = 220 per side; a 500-wide window gives -30, which is raised to 20.
        SizeChanged += (_, _) =>
        {
            var fit = Math.Max(20, (Width - 560) / 2.0);
            Icerik.Padding = new Thickness(fit, 12, fit, 28);
        };
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The ??= starts the load on the first appearance only, and the list refresh runs without
        // waiting for it.
        _sureYukleme ??= SureleriYukleAsync();
        Yenile();
    }

    // Katman açıkken geri tuşu önce katmanı kapatır.
    protected override bool OnBackButtonPressed()
    {
        if (Katman.IsVisible)
        {
            KatmaniKapat();
            return true;
        }
        return base.OnBackButtonPressed();
    }

    /// <summary>
    /// Rereads totals, streak and both lists from the service and rebuilds every row, so any change
    /// made elsewhere shows up after this call.
    /// </summary>
    private void Yenile()
    {
        BugunDeger.Text = _servis.BugunToplam().ToString(System.Globalization.CultureInfo.CurrentCulture);
        SeriDeger.Text = _servis.Seri().ToString(System.Globalization.CultureInfo.CurrentCulture);

        var zikirler = _servis.Zikirler();
        ZikirSatirlari.Children.Clear();
        foreach (var z in zikirler)
        {
            // The open, edit and delete lambdas capture this local id, not the entry object.
            var id = z.Id;
            // A null target is shown with the same unlimited label the picker uses.
            var hedef = z.Hedef is { } h ? $"Hedef {h}" : HedefSinirsiz;
            ZikirSatirlari.Children.Add(Satir(z.Ad,
                $"{hedef} · bugün {_servis.Bugun(z.Id)}" +
                (z.KuranBagi is { } b ? " · " + BagEtiketi(b) : "") +
                (z.KisiselNot is not null ? " · not var" : ""),
                () => _ = Shell.Current.GoToAsync(ZikirYolu.ListedenZikir(id)),
                () => ZikirEditoruAc(id), () => _ = ZikirSilAsync(id)));
        }
        // The empty-state text is visible only when there are no phrases.
        ZikirBosMetin.IsVisible = zikirler.Count == 0;

        var tesbihatlar = _servis.Tesbihatlar();
        TesbihatSatirlari.Children.Clear();
        foreach (var t in tesbihatlar)
        {
            var id = t.Id;
            // Joins step targets into a summary; steps targeted 33, 33 and 34 read as "33 + 33 +
            // 34".
            var ozet = string.Join(" + ", t.Adimlar.Select(a =>
                a.Hedef.ToString(System.Globalization.CultureInfo.CurrentCulture)));
            TesbihatSatirlari.Children.Add(Satir(t.Ad, $"{t.Adimlar.Count} adım · {ozet}",
                () => _ = Shell.Current.GoToAsync(ZikirYolu.ListedenTesbihat(id)),
                () => TesbihatEditoruAc(id), () => _ = TesbihatSilAsync(id)));
        }
        TesbihatBosMetin.IsVisible = tesbihatlar.Count == 0;

        // Hazır bölüm yüklenemezse sessizce gizlenir; liste çalışmaya devam eder.
        _ = HazirBolumuGuncelleAsync();
    }

    private async Task HazirBolumuGuncelleAsync()
    {
        // Taking the number before the await lets a slower, older request see that a newer one
        // started and back out. Without this, two quick refreshes could both clear and fill the
        // rows.
        var istek = ++_hazirIstek;
        try
        {
            var hazir = await _hazir.GetAsync();
            if (istek != _hazirIstek)
            {
                return;
            }
            // Rows are cleared only after the stale check, so an outdated response never wipes the
            // rows of a newer one.
            HazirSatirlari.Children.Clear();
            if (hazir is null)
            {
                HazirBolum.IsVisible = false;
                return;
            }

            // Sequences whose key the service already reports as added are filtered out. ToList
            // fixes the set before any rows are built.
            foreach (var t in hazir.Secenekler.Tesbihatlar.Where(
                t => !_servis.HazirTesbihatEklendi(t.Anahtar)).ToList())
            {
                var baslik = HazirTesbihatAdi;
                var ozet = string.Join(" · ", t.Adimlar.Select(a =>
                    $"{a.Zikir.Ad} {a.Hedef.ToString(System.Globalization.CultureInfo.CurrentCulture)}"));
                // Takes the source of the first step whose prayer has one, or null when none do,
                // in which case the card shows no source line.
                var kaynak = t.Adimlar.Select(a => hazir.Kaynak(a.Zikir.DuaId)).FirstOrDefault(k => k is not null);
                var hazirTesbihat = t;
                HazirSatirlari.Children.Add(HazirSatir(baslik, ozet, kaynak,
                    "Namaz tesbihatı tesbihatlarıma ekle",
                    () => HazirTesbihatEkle(hazirTesbihat)));
            }

            foreach (var z in hazir.Secenekler.Tekliler.Where(
                z => !_servis.HazirZikirEklendi(z.Anahtar)).ToList())
            {
                var ekBilgi = $"Hedef {z.Hedef.ToString(System.Globalization.CultureInfo.CurrentCulture)}";
                if (z.Ayet is { } ay)
                {
                    ekBilgi += " · " + hazir.AyetEtiketi(ay);
                }
                var zikir = z;
                HazirSatirlari.Children.Add(HazirSatir(z.Ad, ekBilgi, hazir.Kaynak(z.DuaId),
                    $"{z.Ad} zikirlerime ekle", () => HazirZikirEkle(zikir)));
            }

            // The section stays hidden when every ready-made entry has already been added.
            HazirBolum.IsVisible = HazirSatirlari.Children.Count > 0;
        }
        catch (Exception error)
        {
            Gunluk.Hata("zikir", error, "hazır zikir bölümü gösterilemedi");
            // A failed older request leaves the visibility set by a newer one untouched.
            if (istek == _hazirIstek)
            {
                HazirBolum.IsVisible = false;
            }
        }
    }

    /// <summary>
    /// Only ArgumentException is caught; it is logged, announced and shown in an alert, and nothing
    /// is saved. Any other exception reaches the click handler.
    /// </summary>
    private void HazirTesbihatEkle(HazirTesbihat t)
    {
        try
        {
            _servis.HazirTesbihatEkle(t, HazirTesbihatAdi);
        }
        catch (ArgumentException error)
        {
            Gunluk.Hata("zikir", error, "hazır tesbihat eklenemedi");
            Microsoft.Maui.Accessibility.SemanticScreenReader.Announce("Namaz tesbihatı eklenemedi.");
            _ = DisplayAlertAsync("Hazır tesbihat", "Namaz tesbihatı eklenemedi.", "Tamam");
            return;
        }
        // Saving before Yenile means the refreshed list and the filtered ready-made section both
        // reflect the addition.
        _servis.HemenKaydet();
        Yenile();
        Microsoft.Maui.Accessibility.SemanticScreenReader.Announce("Namaz tesbihatı eklendi. Tesbihatlar bölümünden başlatabilirsin.");
    }

    /// <summary>
    /// Same flow as adding a ready-made sequence: on ArgumentException it alerts and returns
    /// without saving, and on success it saves, refreshes and announces the name.
    /// </summary>
    private void HazirZikirEkle(HazirZikir z)
    {
        try
        {
            _servis.HazirZikirEkle(z);
        }
        catch (ArgumentException error)
        {
            Gunluk.Hata("zikir", error, "hazır zikir eklenemedi");
            Microsoft.Maui.Accessibility.SemanticScreenReader.Announce($"{z.Ad} eklenemedi.");
            _ = DisplayAlertAsync("Hazır zikir", $"{z.Ad} eklenemedi.", "Tamam");
            return;
        }
        _servis.HemenKaydet();
        Yenile();
        Microsoft.Maui.Accessibility.SemanticScreenReader.Announce($"{z.Ad} eklendi.");
    }

    /// <summary>
    /// Builds a ready-made card with title, summary, an optional source line and an Ekle button
    /// that runs the given action.
    /// </summary>
    private static View HazirSatir(string baslik, string alt, string? kaynak, string ekleAciklama, Action ekle)
    {
        var kanvasRengi = Renk("BrandCream", Colors.White);
        var altRengi = Renk("BrandGoldLight", Colors.Goldenrod);
        var metin = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        metin.Add(new Label
        {
            Text = baslik, FontSize = 18, FontFamily = "CormorantGaramond",
            TextColor = kanvasRengi, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1,
        });
        metin.Add(new Label { Text = alt, FontSize = 13, LineHeight = 1.3, TextColor = altRengi });
        // The source label is added only for non-blank text, so a null or whitespace source leaves
        // a two-line card.
        if (!string.IsNullOrWhiteSpace(kaynak))
        {
            metin.Add(new Label
            {
                Text = "Kaynak: " + kaynak,
                FontSize = 11, FontAttributes = FontAttributes.Italic, TextColor = altRengi,
            });
        }

        var ekle2 = new Button
        {
            Text = "Ekle", FontSize = 13,
            MinimumHeightRequest = 44, MinimumWidthRequest = 72, Padding = new Thickness(14, 0),
            CornerRadius = 10, VerticalOptions = LayoutOptions.Center,
            BackgroundColor = Colors.Transparent,
            TextColor = altRengi,
            BorderColor = Renk("BrandGoldDark", Colors.DarkGoldenrod), BorderWidth = 1,
        };
        // The button text alone is the same on every card, so the screen-reader description names
        // what will be added.
        SemanticProperties.SetDescription(ekle2, ekleAciklama);
        ekle2.Clicked += (_, _) => ekle();

        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 10, MinimumHeightRequest = 56,
        };
        grid.Add(metin, 0, 0);
        grid.Add(ekle2, 1, 0);
        return new Border
        {
            BackgroundColor = Renk("BrandNavyCard", Colors.Black),
            Stroke = Renk("BrandBorder", Colors.DimGray), StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(12) },
            Padding = new Thickness(14, 8),
            Content = grid,
        };
    }

    /// <summary>
    /// Builds a user-entry card. Tapping the text runs the open action, while the two buttons in
    /// their own columns run edit and delete.
    /// </summary>
    private static View Satir(string baslik, string alt, Action ac, Action duzenle, Action sil)
    {
        var metin = new VerticalStackLayout
        {
            Spacing = 2, VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label
                {
                    Text = baslik, FontSize = 18, FontFamily = "CormorantGaramond",
                    TextColor = Renk("BrandCream", Colors.White),
                    LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1,
                },
                new Label
                {
                    Text = alt, FontSize = 13,
                    TextColor = Renk("BrandGoldLight", Colors.Goldenrod),
                },
            },
        };
        // Metne dokunmak sayacı açar; düzenle ve sil düğmeleri ayrı çalışır.
        metin.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(ac) });
        // The spoken description joins title and summary and states that tapping opens the
        // counter.
        SemanticProperties.SetDescription(metin, $"{baslik}, {alt}. Sayacı aç");

        var btnDuzenle = DugmeKucuk("Düzenle", $"{baslik} düzenle", duzenle);
        var btnSil = DugmeKucuk("Sil", $"{baslik} sil", sil);

        // The star column gives the text all width left after the two auto-sized buttons, and the
        // title truncates at the tail instead of pushing them off.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 6,
            MinimumHeightRequest = 56,
        };
        grid.Add(metin, 0, 0);
        grid.Add(btnDuzenle, 1, 0);
        grid.Add(btnSil, 2, 0);

        return new Border
        {
            BackgroundColor = Renk("BrandNavyCard", Colors.Black),
            Stroke = Renk("BrandBorder", Colors.DimGray), StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(12) },
            Padding = new Thickness(14, 8),
            Content = grid,
        };
    }

}
