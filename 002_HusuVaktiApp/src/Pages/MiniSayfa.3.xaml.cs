/*
 * Builds the mini page's whole view tree in code, with shared styles and brand colors taken from
 * app resources (null when a key is missing).
 */
using Microsoft.Maui.Controls.Shapes;

namespace HusuVakti.App.Pages;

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
