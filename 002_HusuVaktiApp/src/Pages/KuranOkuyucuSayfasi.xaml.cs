/*
 * Holds the shared state of the Quran reading page, sets it up when the page is built, and runs
 * the page's appearing and disappearing steps. The constructor wires the controls and restores
 * stored preferences, clamping each one to its allowed range. The first time the page appears, the
 * chapter list is loaded from the provider; later appearances only refresh visuals and playback
 * state. A chapter and verse passed during navigation is stored by ApplyQueryAttributes and opened
 * once, after loading finishes. When the page disappears, event subscriptions are released and
 * reading progress is saved.
 */
using System.Collections.ObjectModel;
using System.Linq;
using HusuVakti.App.Services;
using HusuVakti.App.WinUI;
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Kuran;

namespace HusuVakti.App.Pages;

/// <summary>
/// Kur'an-ı Kerîm okuyucu sayfası: sure listesi, Arapça metin ile meal,
/// sesli kıraat ve ayet vurgulama.
/// </summary>
public partial class KuranOkuyucuSayfasi : ContentPage, IQueryAttributable
{
    private readonly GorunumTercihi _tercih = new();
    private readonly ObservableCollection<AyetSatiri> _ayetler = new();
    private readonly ObservableCollection<AyetAramaSatiri> _aramaSonuc = new();
    /// <summary>
    /// One slot for each of the 30 juz buttons; the array is sized here but filled elsewhere.
    /// </summary>
    private readonly Button[] _cuzButonlari = new Button[30];
    private readonly KuranSaglayiciFabrikasi _fabrika;
    private readonly KuranIlerlemeDeposu _depo;
    private readonly ISesKiraatSaglayici _sesKiraat;
    private readonly KuranIlerlemeServisi _ilerleme;
    private readonly TakipServisi _takip;
    /// <summary>
    /// True only while the constructor assigns the screen-on switch from the stored preference, so
    /// that assignment can be told apart from a user toggle.
    /// </summary>
    private bool _ekranAcikProgramatik;
    /// <summary>
    /// Preferences keys; changing any string makes previously stored values unreachable.
    /// </summary>
    private const string AnahtarSonSure = "kuran.sonSure";
    private const string AnahtarSonAyet = "kuran.sonAyet";
    private const string AnahtarArapcaBoyut = "kuran.arapcaBoyut";
    private const string AnahtarMealBoyut = "kuran.mealBoyut";
    private const string AnahtarSatir = "kuran.satirAraligi";
    private const string AnahtarEkranAcik = "kuran.ekranAcik";
    private const string AnahtarCuzIpucu = "kuran.cuzIpucuGoruldu";
    private const string AnahtarSonSayfa = "kuran.sonSayfa";
    private const string AnahtarGorunum = "kuran.gorunum";
    private const string AnahtarKaydirmaTers = "kuran.kaydirmaTers";
    private System.Threading.CancellationTokenSource? _aramaCts;
    private bool _cuzIzgaraKuruldu;
    private readonly KiraatOynatici _oynatici;
    private AyetSatiri? _calanSatir;
    private bool _ezberPanelAcik;
    private bool _ezberArapcaGizli;
    /// <summary>
    /// Arabic text size bounds, default and step; the constructor clamps a stored 60 to 48.
    /// </summary>
    private const double ArapcaMin = 24;
    private const double ArapcaMax = 48;
    private const double ArapcaVarsayilan = 28;
    private const double ArapcaAdim = 2;
    private const double MealMin = 14;
    private const double MealMax = 28;
    private const double MealVarsayilan = 15;
    private const double MealAdim = 1;
    /// <summary>
    /// Width thresholds in device-independent units; AyetGecisUyarla compares Width against
    /// DarBaslikEsik.
    /// </summary>
    private const double GenisEsik = 700;
    private const double DarBaslikEsik = 600;
    private readonly SesOnbellek _onbellek;

    private IKuranSaglayici? _saglayici;
    private Sure? _aktifSure;
    private IReadOnlyList<Sure> _sureler = System.Array.Empty<Sure>();
    private bool _yuklendi;
    private bool _pickerProgramatik;
    /// <summary>
    /// Set by ApplyQueryAttributes and cleared by OnAppearing after it opens that chapter and
    /// verse, so a navigation target is used once.
    /// </summary>
    private (int Sure, int Ayet)? _hedefAyet;
    private bool _disaridanAcildi;
    private double _arapcaBoyut;
    private double _mealBoyut;
    private int _satirSeviye;
    private OkuyucuGorunumu _gorunum;
    private bool _kaydirmaTers;
    private bool _kaydirmaProgramatik;
    private int _sonGorunenAyetNo = 1;

    // ----- Sayfa gorunumu -----
    private int _sayfaNo;
    private int _sayfaIstek;
    private int? _oncekiCalanSayfa;
    private readonly Dictionary<int, IReadOnlyList<AyetGorunumu>> _sayfaOnbellek = new();
    private int _ayetSeciciSure;
    private bool _sayfaSeciciKuruldu;
    private bool _sayfaProgramatik;
    private IReadOnlyList<SayfaAraligi> _cuzAraliklari = System.Array.Empty<SayfaAraligi>();

    // ----- Art arda dizme (iki sayfa) -----
    private bool _ikiSayfa;
    private readonly ObservableCollection<AyetSatiri> _ayetlerSol = new();
    private long _sonKaydirmaMs;
    private OkuyucuKlavye? _klavye;
    private bool _klavyeGorunur;

    /// <param name="onbellek">Hazır ses önbellek dizini.</param>
    /// <param name="oynatici">Kıraat ses oynatıcı.</param>
    public KuranOkuyucuSayfasi(KuranSaglayiciFabrikasi fabrika, KuranIlerlemeDeposu depo,
        ISesKiraatSaglayici sesKiraat, SesOnbellek onbellek,
        KuranIlerlemeServisi ilerleme, KiraatOynatici oynatici, TakipServisi takip)
    {
        // Must run first, because Cubuk, AyetListesi and the other named controls used below exist
        // only after it.
        InitializeComponent();
        _takip = takip;
        Cubuk.SayfaIleriIstendi += Cubuk_SayfaIleri;
        Cubuk.SayfaGeriIstendi += Cubuk_SayfaGeri;
        Cubuk.SureGecisIstendi += Cubuk_SureGecis;
        _oynatici = oynatici;
        _ilerleme = ilerleme;
        _fabrika = fabrika;
        _depo = depo;
        _sesKiraat = sesKiraat;
        _onbellek = onbellek;
        // Bound to observable collections, so later edits to _ayetler and _aramaSonuc show up
        // without reassigning ItemsSource.
        AyetListesi.ItemsSource = _ayetler;
        AyetAramaSonucListesi.ItemsSource = _aramaSonuc;

        // Art arda dizme (iki sayfa): sol CollectionView, sag ile ayni sablon.
        AyetListesiSol.ItemTemplate = AyetListesi.ItemTemplate;
        AyetListesiSol.ItemsSource = _ayetlerSol;
        // Son ayetin satirini scrubber'a gizlenmesin diye tampon ekle.
        AyetListesiSol.Footer = new BoxView { HeightRequest = 120, Color = Colors.Transparent };

        // Keeps the left column visible only while two-page mode is on and the main list is
        // visible; hiding the main list hides both.
        AyetListesi.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "IsVisible")
                AyetListesiSol.IsVisible = _ikiSayfa && AyetListesi.IsVisible;
        };

        // The memorization panel calls back into the page to hide the Arabic text and to close;
        // the close task is discarded, not awaited.
        EzberPanel.ArapcaGizleUygula = EzberArapcaGizle;
        EzberPanel.KapatIstendi += () => { _ = EzberPaneliKapatAsync(); };

        // Donanım / platform geri tuşu da aynı kapatma akışına bağlanır.
        Shell.SetBackButtonBehavior(this, new BackButtonBehavior
        {
            Command = new Command(async () => { await GeriAsync(); })
        });

        // Stored sizes are clamped, so a stored Arabic size of 20 becomes 24 and a stored
        // translation size of 30 becomes 28.
        _arapcaBoyut = Kistir(Microsoft.Maui.Storage.Preferences.Get(AnahtarArapcaBoyut, ArapcaVarsayilan), ArapcaMin, ArapcaMax);
        _mealBoyut = Kistir(Microsoft.Maui.Storage.Preferences.Get(AnahtarMealBoyut, MealVarsayilan), MealMin, MealMax);
        // Line spacing is a level from 0 to 2, default 1; a stored 5 becomes 2.
        _satirSeviye = System.Math.Clamp(Microsoft.Maui.Storage.Preferences.Get(AnahtarSatir, 1), 0, 2);
        // The flag is raised around the switch assignment because setting IsToggled can raise the
        // switch's toggled event.
        _ekranAcikProgramatik = true;
        EkranAcikAnahtari.IsToggled = Microsoft.Maui.Storage.Preferences.Get(AnahtarEkranAcik, true);
        _ekranAcikProgramatik = false;
        // The view mode is stored as an int, default 0, and converted back by SayfaKonumu.
        _gorunum = SayfaKonumu.GorunumdenSayiya(
            Microsoft.Maui.Storage.Preferences.Get(AnahtarGorunum, 0));
        _kaydirmaTers = Microsoft.Maui.Storage.Preferences.Get(AnahtarKaydirmaTers, false);
        // The same guard pattern as the screen-on switch, for the reverse scrolling switch.
        _kaydirmaProgramatik = true;
        KaydirmaTersAnahtari.IsToggled = _kaydirmaTers;
        _kaydirmaProgramatik = false;
        // Runs after _kaydirmaTers is loaded, so the page direction reflects the stored setting.
        SayfaYonuGuncelle();

        // Every resize re-runs the header layout and the two-page threshold check.
        SizeChanged += (_, _) => { AyetGecisUyarla(); IkiSayfaEsigiKontrol(); };
    }

    private static double Kistir(double deger, double alt, double ust)
        => System.Math.Clamp(deger, alt, ust);

    /// <summary>
    /// Geniş ekranda sure, ayet ve arama tek satırda; daralınca arama kutusu kendi satırına geçer.
    /// </summary>
    private void AyetGecisUyarla()
    {
        // At 600 or wider, chapter picker (150), verse picker (84) and the search box share one
        // row, with search taking the remaining width; at 599 the search box moves to a second row
        // spanning both columns.
        if (Width >= DarBaslikEsik)
        {
            AyetGecisIzgara.RowDefinitions.Clear();
            AyetGecisIzgara.ColumnDefinitions.Clear();
            AyetGecisIzgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            AyetGecisIzgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            AyetGecisIzgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            Grid.SetRow(SureSecici, 0); Grid.SetColumn(SureSecici, 0);
            SureSecici.WidthRequest = 150;
            SureSecici.HorizontalOptions = LayoutOptions.Start;
            Grid.SetRow(AyetSecici, 0); Grid.SetColumn(AyetSecici, 1);
            AyetSecici.WidthRequest = 84;
            AyetSecici.HorizontalOptions = LayoutOptions.Start;
            // The column span is reset to 1 because the narrow branch sets it to 2.
            Grid.SetRow(AyetAramaKutusu, 0); Grid.SetColumn(AyetAramaKutusu, 2); Grid.SetColumnSpan(AyetAramaKutusu, 1);
            AyetAramaKutusu.HorizontalOptions = LayoutOptions.Fill;
        }
        else
        {
            AyetGecisIzgara.RowDefinitions.Clear();
            AyetGecisIzgara.ColumnDefinitions.Clear();
            AyetGecisIzgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            AyetGecisIzgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            AyetGecisIzgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            AyetGecisIzgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetRow(SureSecici, 0); Grid.SetColumn(SureSecici, 0); Grid.SetColumnSpan(SureSecici, 1);
            // A width request of -1 removes the fixed 150, so Fill can stretch the picker across
            // the first column.
            SureSecici.WidthRequest = -1;
            SureSecici.HorizontalOptions = LayoutOptions.Fill;
            Grid.SetRow(AyetSecici, 0); Grid.SetColumn(AyetSecici, 1); Grid.SetColumnSpan(AyetSecici, 1);
            AyetSecici.WidthRequest = 84;
            AyetSecici.HorizontalOptions = LayoutOptions.End;
            Grid.SetRow(AyetAramaKutusu, 1); Grid.SetColumn(AyetAramaKutusu, 0); Grid.SetColumnSpan(AyetAramaKutusu, 2);
            AyetAramaKutusu.HorizontalOptions = LayoutOptions.Fill;
        }
    }

    /// <summary>
    /// Yonlendirmeden gelen "sure" ve "ayet" parametreleri: sayfa yuklenince
    /// bu ayete gidilir.
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // All four checks must pass; a missing key or non-numeric value leaves any earlier target
        // unchanged. Convert.ToString accepts the value whether it arrives as a string or a boxed
        // number.
        if (query.TryGetValue("sure", out var s)
            && int.TryParse(Convert.ToString(s), out var surene)
            && query.TryGetValue("ayet", out var a)
            && int.TryParse(Convert.ToString(a), out var ayetNo))
        {
            _hedefAyet = (surene, ayetNo);
            _disaridanAcildi = true;
        }
    }

    // ----- tema renkleri (ResourceDictionary'den) -----

    private static Color Renk(string anahtar)
        => (Color)Application.Current!.Resources[anahtar];

    /// <summary>
    /// async void: only the loading section is wrapped in try, so failures there show an alert
    /// instead of escaping.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        EkranAcikUygula();
        // Removing before adding keeps exactly one theme handler across repeated appearances;
        // removing a handler that was never added does nothing.
        TemaYonetici.Degisti -= Tema_Degisti;
        TemaYonetici.Degisti += Tema_Degisti;
        // Released here before the four player subscriptions and again in OnDisappearing.
        OynaticiAboneligiBirak();
        _oynatici.DurumDegisti += Oynatici_DurumDegisti;
        _oynatici.CalanAyetDegisti += Oynatici_CalanAyetDegisti;
        _oynatici.HataOlustu += Oynatici_HataOlustu;
        _oynatici.EzberBitti += Oynatici_EzberBitti;
        EzberPanel.Baglan(_oynatici);
        // Set before the deferred KlavyeBagla runs, and cleared in OnDisappearing.
        _klavyeGorunur = true;
        // Dispatch queues KlavyeBagla to run later on the UI thread instead of inside OnAppearing.
        Dispatcher.Dispatch(KlavyeBagla);

        // After a successful load, later appearances only refresh theme, layout and playback
        // visuals.
        if (_yuklendi)
        {
            GorselleriYenile();
            AyetGecisUyarla();
            SesGorselGuncelle();
            return;
        }

        try
        {
            // The finally block hides the indicator on success and on failure alike.
            YukleniyorGoster(true);
            _saglayici = await _fabrika.GetAsync();
            _sureler = await _saglayici.SureleriGetirAsync();
            _takip.SureleriBildir(_sureler);
            SureListesi.ItemsSource = _sureler;
            SureSecici.ItemsSource = _sureler.Select(s => $"{s.No}. {s.TurkceAd}").ToList();
            // Set only after the chapters arrive, so if the provider fails, the next appearance
            // tries loading again.
            _yuklendi = true;
            GorselleriYenile();
            AyetGecisUyarla();
            // The last-read position is prepared first; a navigation target then opens over it.
            await SonOkunaniHazirlaAsync();
            SesGorselGuncelle();

            if (_hedefAyet is { } hedef)
            {
                // Cleared before opening, so the target is used once even if SureAcAsync fails.
                _hedefAyet = null;
                await SureAcAsync(hedef.Sure, hedef.Ayet);
            }
        }
        catch (System.Exception)
        {
            // Any failure during loading gets the same generic message; the exception is not
            // inspected.
            await DisplayAlertAsync("Kur'an-ı Kerîm", "İçerik açılamadı. Lütfen uygulamayı yeniden başlatmayı deneyin.", "Tamam");
        }
        finally
        {
            YukleniyorGoster(false);
        }
    }

    /// <summary>
    /// Teardown clears the keyboard hookup, theme and player subscriptions and the playing-verse
    /// highlight, then releases screen-on and finally saves progress.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _klavyeGorunur = false;
        KlavyeCoz();
        TemaYonetici.Degisti -= Tema_Degisti;
        OynaticiAboneligiBirak();
        TemizleCalanAyet();
        EkranAcikBirak();
        SonOkunaniKaydet();
    }
}
