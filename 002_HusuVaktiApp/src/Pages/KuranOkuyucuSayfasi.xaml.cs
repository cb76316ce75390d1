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
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Kuran;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Storage;
using System.Collections.Concurrent;
using System.ComponentModel;
using Microsoft.Maui.Controls;
#if WINDOWS
using HusuVakti.App.WinUI;
#endif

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
    private readonly Button[] _cuzButonlari = new Button[CuzHesaplayici.CuzSayisi];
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
#if WINDOWS
    private OkuyucuKlavye? _klavye;
#endif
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
        _arapcaBoyut = Kistir(Preferences.Get(AnahtarArapcaBoyut, ArapcaVarsayilan), ArapcaMin, ArapcaMax);
        _mealBoyut = Kistir(Preferences.Get(AnahtarMealBoyut, MealVarsayilan), MealMin, MealMax);
        // Line spacing is a level from 0 to 2, default 1; a stored 5 becomes 2.
        _satirSeviye = Math.Clamp(Preferences.Get(AnahtarSatir, 1), 0, 2);
        // The flag is raised around the switch assignment because setting IsToggled can raise the
        // switch's toggled event.
        _ekranAcikProgramatik = true;
        EkranAcikAnahtari.IsToggled = Preferences.Get(AnahtarEkranAcik, true);
        _ekranAcikProgramatik = false;
        // The view mode is stored as an int, default 0, and converted back by SayfaKonumu.
        _gorunum = SayfaKonumu.SayidanGorunume(
            Preferences.Get(AnahtarGorunum, 0));
        _kaydirmaTers = Preferences.Get(AnahtarKaydirmaTers, false);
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
        => Math.Clamp(deger, alt, ust);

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
            && int.TryParse(Convert.ToString(s), out var sureNo)
            && query.TryGetValue("ayet", out var a)
            && int.TryParse(Convert.ToString(a), out var ayetNo))
        {
            _hedefAyet = (sureNo, ayetNo);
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

/*
 * Handles the reader page's navigation and reading state. It restores the last place read from
 * Preferences, or from `_oynatici` when that is active. It opens a surah either as a verse list
 * or, in page view, by handing off to `SayfaAcAsync`, and it debounces verse-text search. It also
 * slides the settings and reading-plan panels in and out. `_aktifSure`, `_sonGorunenAyetNo`,
 * `_gorunum` and `_sayfaNo` are shared by every step, and `SonOkunaniKaydet` writes them back so
 * the continue card stays in sync. The back button peels off one layer at a time: an open panel,
 * then reading mode, then the Shell page.
 */
/// <summary>
/// Kur'an-ı Kerîm okuyucusu: sûre listesi ve oradan açılan ayet okuma görünümü.
/// </summary>
public partial class KuranOkuyucuSayfasi : ContentPage, IQueryAttributable
{
    /// <summary>
    /// Detaches every `_oynatici` handler this page uses; removing a delegate that was never
    /// attached is a no-op, so calling this more than once is harmless.
    /// </summary>
    private void OynaticiAboneligiBirak()
    {
        _oynatici.DurumDegisti -= Oynatici_DurumDegisti;
        _oynatici.CalanAyetDegisti -= Oynatici_CalanAyetDegisti;
        _oynatici.HataOlustu -= Oynatici_HataOlustu;
        _oynatici.EzberBitti -= Oynatici_EzberBitti;
        EzberPanel.Ayril();
    }

    private void Tema_Degisti(object? sender, EventArgs e) => GorselleriYenile();

    /// <summary>
    /// Prefers an active `_oynatici` with a surah in 1..114 over the saved keys, keeping the saved
    /// verse when nothing is playing yet (`CalanAyet` 0). The card is always filled, but it only
    /// navigates when a key existed or playback is active; with no key and no playback the card
    /// shows surah 1, verse 1 and nothing opens.
    /// </summary>
    private async Task SonOkunaniHazirlaAsync()
    {
        bool kayitVar = Preferences.ContainsKey(AnahtarSonSure);
        int sonSure = Preferences.Get(AnahtarSonSure, 1);
        int sonAyet = Preferences.Get(AnahtarSonAyet, 1);

        if (_oynatici.Etkin && _oynatici.SureNo >= 1 && _oynatici.SureNo <= SureGezinme.SureSayisi)
        {
            kayitVar = true;
            sonSure = _oynatici.SureNo;
            sonAyet = _oynatici.CalanAyet > 0 ? _oynatici.CalanAyet : sonAyet;
        }

        // A saved number that matches no surah falls back to the first entry of `_sureler`.
        Sure sure = _sureler.FirstOrDefault(s => s.No == sonSure) ?? _sureler[0];
        DevamKartiniGuncelle(sure.No, sure.TurkceAd, sonAyet);
        if (kayitVar)
            await SonYereGitAsync(sure.No, sonAyet, !_oynatici.Etkin);
    }

    private void DevamKartiniGuncelle(int sureNo, string sureAd, int ayetNo)
    {
        // The page suffix appears only for a stored page above 0, giving e.g. "Kaldığın yerden: 2.
        // … · 255. âyet · sayfa 42 ▸".
        int sonSayfa = Preferences.Get(AnahtarSonSayfa, 0);
        DevamEtiketi.Text = $"Kaldığın yerden: {sureNo}. {sureAd} · {ayetNo}. âyet"
                            + (sonSayfa > 0 ? $" · sayfa {sonSayfa}" : "")
                            + " ▸";
        DevamKarti.IsVisible = true;
    }

    private void SonOkunaniKaydet()
    {
        // Without an open surah there is nothing to record, so the saved position stays untouched.
        if (_aktifSure is null) return;

        Preferences.Set(AnahtarSonSure, _aktifSure.No);
        Preferences.Set(AnahtarSonAyet, _sonGorunenAyetNo);
        // Only page view with a real page stores the page number; otherwise the page key is
        // removed and re-derived in the background from surah and verse.
        if (_gorunum == OkuyucuGorunumu.Sayfa && _sayfaNo > 0)
        {
            Preferences.Set(AnahtarSonSayfa, _sayfaNo);
        }
        else
        {
            Preferences.Remove(AnahtarSonSayfa);
            _ = SonSayfayiEsitleAsync(_aktifSure.No, _sonGorunenAyetNo);
        }
        // Runs after the page key is set or removed, because `DevamKartiniGuncelle` reads that key
        // for its suffix.
        DevamKartiniGuncelle(_aktifSure.No, _aktifSure.TurkceAd, _sonGorunenAyetNo);
    }

    private async void Devam_Tapped(object? sender, TappedEventArgs e)
    {
        // Always resumes from the saved keys, not from `_oynatici`, and passes true where
        // `SonOkunaniHazirlaAsync` passes `!_oynatici.Etkin`.
        int sure = Preferences.Get(AnahtarSonSure, 1);
        int ayet = Preferences.Get(AnahtarSonAyet, 1);
        await SonYereGitAsync(sure, ayet, true);
    }

    private void AramaKutusu_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // Reassigns the list on every keystroke with the filtered result from `SureArama.Ara`.
        SureListesi.ItemsSource = SureArama.Ara(_sureler, e.NewTextValue);
    }

    private async void Sure_Tapped(object? sender, TappedEventArgs e)
    {
        if (sender is BindableObject { BindingContext: Sure sure })
            await SureAcAsync(sure.No);
    }

    private async void SureSecici_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // `SureAcAsync` sets `SelectedIndex` itself under `_pickerProgramatik`; this guard stops
        // that from reopening the surah. The index is used directly into `_sureler`, so the picker
        // items must keep `_sureler` order.
        if (_pickerProgramatik || SureSecici.SelectedIndex < 0) return;
        await SureAcAsync(_sureler[SureSecici.SelectedIndex].No);
    }

    /// <summary>
    /// In page view, resolves the target verse's page and delegates to `SayfaAcAsync`; otherwise it
    /// rebuilds `_ayetler` row by row. The finally block hides the loading indicator on every exit,
    /// including the early returns.
    /// </summary>
    private async Task SureAcAsync(int sureNo, int hedefAyet = 1)
    {
        if (_saglayici is null) return;

        // Playback survives only when `_oynatici` is already active on this same surah.
        if (!_oynatici.Etkin || _oynatici.SureNo != sureNo)
            _oynatici.Durdur();
        TemizleCalanAyet();
        _oncekiCalanSayfa = null;
        if (!string.IsNullOrEmpty(AyetAramaKutusu.Text))
            AyetAramaKutusu.Text = "";

        try
        {
            YukleniyorGoster(true);
            _aktifSure = await _saglayici.SureGetirAsync(sureNo);
            if (_aktifSure is null) return;

            if (_gorunum == OkuyucuGorunumu.Sayfa)
            {
                // If the target verse maps to no page, it tries verse 1. If both are null it falls
                // through to the verse list, even in page view.
                int? sayfa = SayfaKonumu.AyettenSayfaya(await _saglayici.AyetinSayfasiAsync(sureNo, hedefAyet))
                             ?? SayfaKonumu.AyettenSayfaya(await _saglayici.AyetinSayfasiAsync(sureNo, 1));
                if (sayfa is int hedefSayfa)
                {
                    await SayfaAcAsync(hedefSayfa, (sureNo, hedefAyet), null, false);
                    return;
                }
            }

            var (arapcaSatir, mealSatir) = SatirCifti(_satirSeviye);
            IReadOnlyList<AyetGorunumu> ayetler = await _saglayici.SureAyetleriGetirAsync(sureNo, null);
            // Clears both columns and forces single-column layout before refilling, so rows left
            // over from a two-page spread cannot remain.
            _ayetler.Clear();
            _ayetlerSol.Clear();
            _ikiSayfa = false;
            IkiSayfaDuzeniUygula();
            foreach (AyetGorunumu ayet in ayetler)
            {
                var satir = new AyetSatiri(ayet, _arapcaBoyut, _mealBoyut, arapcaSatir, mealSatir);
                satir.EzberGizliAyarla(_ezberArapcaGizli, _tercih);
                satir.TercihUygula(_tercih);
                satir.YerImi = _depo.YerImiVar(sureNo, satir.AyetNo);
                _ayetler.Add(satir);
            }

            SureUclariniGuncelle();
            Cubuk.BaglamAyarla(_aktifSure.No, _aktifSure.TurkceAd);
            SureBaslik.Text = $"{_aktifSure.No}. {_aktifSure.TurkceAd}  ·  {_aktifSure.AyetSayisi} âyet  ·  {_aktifSure.InisYeri}";

            // While the flag is up, both pickers' change handlers return immediately; `AyetSecici`
            // is left unselected, and `FindIndex` gives -1 when the surah is not in `_sureler`.
            _pickerProgramatik = true;
            AyetSecici.ItemsSource = Enumerable.Range(1, _aktifSure.AyetSayisi).Select(i => i.ToString()).ToList();
            _ayetSeciciSure = sureNo;
            AyetSecici.SelectedIndex = -1;
            SureSecici.SelectedIndex = _sureler.ToList().FindIndex(s => s.No == sureNo);
            _pickerProgramatik = false;

            SureIndirButonuDurumunuGuncelle(sureNo);
            ModuAyarla(true);
            SesGorselGuncelle();

            // Clamps the target into the loaded rows: verse 300 in a 7-verse surah gives index 6
            // (verse 7), verse 0 gives index 0, and an empty list also gives 0.
            int hedefIndex = Math.Clamp(hedefAyet - 1, 0, Math.Max(0, _ayetler.Count - 1));
            _sonGorunenAyetNo = hedefIndex + 1;
            // Index 0 is already at the top, so scrolling is only scheduled beyond it, and it is
            // not awaited.
            if (hedefIndex > 0)
                _ = HedefeKaydirAsync(hedefIndex);
            // Saved after `_sonGorunenAyetNo` is set, so the stored verse is the clamped target.
            SonOkunaniKaydet();
        }
        finally
        {
            YukleniyorGoster(false);
        }
    }

    /// <summary>
    /// Repeats the same non-animated scroll six times, 150 ms apart (about 0.9 s in all),
    /// swallowing any exception, so an attempt that fails or lands early is redone by a later one.
    /// </summary>
    private async Task HedefeKaydirAsync(int index)
    {
        for (int deneme = 0; deneme < 6; deneme++)
        {
            await Task.Delay(150);
            try
            {
                AyetListesi.ScrollTo(index, -1, ScrollToPosition.Start, false);
            }
            catch
            {
            }
        }
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true keeps the system from popping the page; `GeriAsync` then takes one step
        // back asynchronously.
        if (AcikKatmanVar || OkumaKontrolleri.IsVisible)
        {
            _ = GeriAsync();
            return true;
        }
        return base.OnBackButtonPressed();
    }

    private bool AcikKatmanVar => AyarOverlay.IsVisible || HatimOverlay.IsVisible || _ezberPanelAcik;

    /// <summary>
    /// Closes at most one layer per call, in the order Ezber panel, reading-plan panel, settings
    /// panel, and reports whether anything was closed.
    /// </summary>
    private async Task<bool> AcikKatmaniKapatAsync()
    {
        if (_ezberPanelAcik)
        {
            await EzberPaneliKapatAsync();
            return true;
        }
        if (HatimOverlay.IsVisible)
        {
            await PaneliKapat(HatimOverlay, HatimPanel, HatimScrim);
            return true;
        }
        if (AyarOverlay.IsVisible)
        {
            await PaneliKapat(AyarOverlay, AyarPanel, AyarScrim);
            return true;
        }
        return false;
    }

    private async Task GeriAsync()
    {
        try
        {
            if (await AcikKatmaniKapatAsync()) return;
            // A reader opened from outside (`_disaridanAcildi`) skips the surah list and leaves
            // the page directly.
            if (OkumaKontrolleri.IsVisible && !_disaridanAcildi)
            {
                SurelereDon_Clicked(null, EventArgs.Empty);
                return;
            }
            await Shell.Current.GoToAsync("..");
        }
        catch (Exception)
        {
        }
    }

    private void SurelereDon_Clicked(object? sender, EventArgs e)
    {
        _disaridanAcildi = false;
        TemizleCalanAyet();
        if (!string.IsNullOrEmpty(AyetAramaKutusu.Text))
            AyetAramaKutusu.Text = "";
        // Saved before `_sayfaNo` is reset to 0, because `SonOkunaniKaydet` reads `_sayfaNo` to
        // decide whether to store a page.
        SonOkunaniKaydet();
        _sayfaNo = 0;
        ModuAyarla(false);
        SureRozetleriniTazele();
    }

    private void SureRozetleriniTazele()
    {
        // Setting `ItemsSource` to null and back makes the list rebuild its rows, so badges
        // re-read the refreshed `_takip` data.
        _takip.Tazele();
        var kaynak = SureListesi.ItemsSource;
        SureListesi.ItemsSource = null;
        SureListesi.ItemsSource = kaynak;
    }

    private async void TakipAc_Clicked(object? sender, EventArgs e)
    {
        try
        {
            // The panel is closed and awaited before the Shell navigation; any failure in either
            // step is swallowed.
            await PaneliKapat(HatimOverlay, HatimPanel, HatimScrim);
            await Shell.Current.GoToAsync("kuran-takip");
        }
        catch (Exception)
        {
        }
    }

    private void ModuAyarla(bool okumaModu)
    {
        ListeBasligi.IsVisible = !okumaModu;
        OkumaKontrolleri.IsVisible = okumaModu;
        SureyiDinleKontrolleri.IsVisible = okumaModu;
        Cubuk.BostaGoster = okumaModu;
        SureListesi.IsVisible = !okumaModu;
        AyetListesi.IsVisible = okumaModu;
        AyetAramaSonucListesi.IsVisible = false;
        // The search results list is always hidden here, and the page strip shows only when
        // reading in page view.
        SayfaSeridi.IsVisible = okumaModu && _gorunum == OkuyucuGorunumu.Sayfa;
        GorunumSegmentGuncelle();
    }

    private async void AyetSecici_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (_pickerProgramatik || AyetSecici.SelectedIndex < 0) return;

        // In page view the picker index plus one is the verse number whose page is opened; the
        // verse list is not scrolled.
        if (_gorunum == OkuyucuGorunumu.Sayfa)
        {
            if (_aktifSure is not null && _saglayici is not null)
                await SayfaIcinAyetAcAsync(_aktifSure.No, AyetSecici.SelectedIndex + 1);
            return;
        }

        // The bounds check guards against a picker index beyond the loaded rows.
        if (AyetSecici.SelectedIndex >= _ayetler.Count) return;
        AyetListesi.ScrollTo(AyetSecici.SelectedIndex, -1, ScrollToPosition.Start, true);
        _sonGorunenAyetNo = AyetSecici.SelectedIndex + 1;
    }

    private void AyetListesi_Scrolled(object? sender, ItemsViewScrolledEventArgs e)
    {
        // Falls back to the center item when the platform reports no first visible index.
        int idx = e.FirstVisibleItemIndex >= 0 ? e.FirstVisibleItemIndex : e.CenterItemIndex;
        if (idx < 0 || idx >= _ayetler.Count) return;

        _sonGorunenAyetNo = _ayetler[idx].AyetNo;
        // In page view the rows can span surahs, so `_aktifSure` follows the surah of the row at
        // the top.
        if (_gorunum == OkuyucuGorunumu.Sayfa && _aktifSure is not null && _aktifSure.No != _ayetler[idx].SureNo)
            _aktifSure = _sureler.FirstOrDefault(s => s.No == _ayetler[idx].SureNo) ?? _aktifSure;
    }

    private async void AyetArama_TextChanged(object? sender, TextChangedEventArgs e)
    {
        string q = (e.NewTextValue ?? "").Trim();
        // Below two characters any pending search is cancelled, and the verse list returns only if
        // reading mode is showing.
        if (q.Length < 2)
        {
            _aramaCts?.Cancel();
            _aramaSonuc.Clear();
            AyetAramaSonucListesi.IsVisible = false;
            if (OkumaKontrolleri.IsVisible)
                AyetListesi.IsVisible = true;
            return;
        }
        if (_saglayici is null) return;

        // Each keystroke cancels the previous token and waits 250 ms. Typing "ra" then "rah"
        // quickly cancels the first delay, so only "rah" is searched.
        _aramaCts?.Cancel();
        var cts = _aramaCts = new CancellationTokenSource();
        try
        {
            await Task.Delay(250, cts.Token);
            IReadOnlyList<AyetGorunumu> sonuclar = await _saglayici.AyetAraAsync(q, 40);
            // `AyetAraAsync` is not given the token, so a search overtaken by newer input is
            // checked here and its result dropped.
            if (cts.Token.IsCancellationRequested) return;

            _aramaSonuc.Clear();
            foreach (AyetGorunumu ayet in sonuclar)
            {
                // An unknown surah number is shown as "Sûre N"; the row text uses `Meal`, else
                // `Okunus`, else empty.
                string sureAd = _sureler.FirstOrDefault(s => s.No == ayet.SureNo)?.TurkceAd ?? $"Sûre {ayet.SureNo}";
                _aramaSonuc.Add(new AyetAramaSatiri($"{ayet.SureNo}. {sureAd} · {ayet.AyetNo}. âyet",
                    ayet.Meal ?? ayet.Okunus ?? "", ayet.SureNo, ayet.AyetNo));
            }
            AyetListesi.IsVisible = false;
            AyetAramaSonucListesi.IsVisible = true;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
    }

    private async void AyetAramaSonuc_Tapped(object? sender, TappedEventArgs e)
    {
        if (sender is BindableObject { BindingContext: AyetAramaSatiri satir })
            await SureAcAsync(satir.SureNo, satir.AyetNo);
    }

    private async void AyarPaneliAc_Clicked(object? sender, EventArgs e)
    {
        GorselleriYenile();
        await PaneliAc(AyarOverlay, AyarPanel, AyarScrim);
    }

    private async void AyarPaneliKapat_Tapped(object? sender, EventArgs e)
    {
        await PaneliKapat(AyarOverlay, AyarPanel, AyarScrim);
    }

    private async Task PaneliAc(Grid overlay, Border panel, BoxView scrim)
    {
        // At `GenisEsik` or wider the panel is a 360-wide side sheet pushed off to the right;
        // narrower it is a bottom sheet whose height is 72% of the page, clamped to 360..580.
        bool genis = Width >= GenisEsik;
        overlay.IsVisible = true;
        if (genis)
        {
            panel.HorizontalOptions = LayoutOptions.End;
            panel.VerticalOptions = LayoutOptions.Fill;
            panel.WidthRequest = 360;
            panel.HeightRequest = -1;
            panel.TranslationX = 360;
            panel.TranslationY = 0;
        }
        else
        {
            panel.HorizontalOptions = LayoutOptions.Fill;
            panel.VerticalOptions = LayoutOptions.End;
            panel.WidthRequest = -1;
            // For example, Height 600 gives 432, 1000 gives 580 and 400 gives 360.
            panel.HeightRequest = Math.Min(580, Math.Max(360, Height * 0.72));
            panel.TranslationX = 0;
            panel.TranslationY = panel.HeightRequest;
        }

        // The scrim fade runs un-awaited alongside the 250 ms slide; without animation both jump
        // straight to their final state.
        if (AnimasyonAcik)
        {
            _ = scrim.FadeToAsync(0.45, 200);
            await panel.TranslateToAsync(0, 0, 250, Easing.CubicOut);
        }
        else
        {
            scrim.Opacity = 0.45;
            panel.TranslationX = 0;
            panel.TranslationY = 0;
        }
    }

    private async Task PaneliKapat(Grid overlay, Border panel, BoxView scrim)
    {
        if (AnimasyonAcik)
        {
            _ = scrim.FadeToAsync(0, 180);
            // Width is checked again at close time, so the slide-out direction follows the current
            // size rather than the one used when opening.
            if (Width >= GenisEsik)
            {
                await panel.TranslateToAsync(360, 0, 200, Easing.CubicIn);
            }
            else
            {
                // `DarBaslikEsik` is the slide distance only when no positive height request is
                // set.
                double yukseklik = panel.HeightRequest > 0 ? panel.HeightRequest : DarBaslikEsik;
                await panel.TranslateToAsync(0, yukseklik, 200, Easing.CubicIn);
            }
        }
        else
        {
            scrim.Opacity = 0;
        }
        // The overlay is hidden only after the slide completes.
        overlay.IsVisible = false;
    }

    private void YerImi_Clicked(object? sender, EventArgs e)
    {
        if (sender is Button { BindingContext: AyetSatiri satir })
            satir.YerImi = _depo.YerImiDegistir(satir.SureNo, satir.AyetNo);
    }

    private async void HatimPaneliAc_Clicked(object? sender, EventArgs e)
    {
        HatimPaneliDoldur();
        await PaneliAc(HatimOverlay, HatimPanel, HatimScrim);
    }

    private async void HatimPaneliKapat_Tapped(object? sender, EventArgs e)
    {
        await PaneliKapat(HatimOverlay, HatimPanel, HatimScrim);
    }

    private void HatimPaneliDoldur()
    {
        CuzIzgaraKur();
        HatimGorselGuncelle();
        YerImiListesiDoldur();
        CuzIpucuGoster();
    }

    /// <summary>
    /// Builds the 30 part buttons once, 5 columns by 6 rows: part 12 (i = 11) lands in column 1,
    /// row 2. Each iteration captures its own `cuzNo`, `basmaCts` and `uzunBasildi`, so buttons do
    /// not share press state.
    /// </summary>
    private void CuzIzgaraKur()
    {
        if (_cuzIzgaraKuruldu) return;

        CuzIzgara.ColumnDefinitions.Clear();
        for (int i = 0; i < 5; i++)
            CuzIzgara.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        CuzIzgara.RowDefinitions.Clear();
        for (int i = 0; i < 6; i++)
            CuzIzgara.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        for (int i = 0; i < CuzHesaplayici.CuzSayisi; i++)
        {
            int cuzNo = i + 1;
            var buton = new Button
            {
                Text = cuzNo.ToString(),
                FontSize = 13,
                Padding = 0,
                HeightRequest = 44,
                MinimumHeightRequest = 44,
                CornerRadius = 10,
            };
            CancellationTokenSource? basmaCts = null;
            bool uzunBasildi = false;

            // Holding for 500 ms toggles the read mark. A release inside that window cancels the
            // delay, leaving the press as a normal click.
            buton.Pressed += async (_, _) =>
            {
                basmaCts?.Cancel();
                var cts = basmaCts = new CancellationTokenSource();
                uzunBasildi = false;
                try
                {
                    await Task.Delay(500, cts.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                uzunBasildi = true;
                CuzIsaretiDegistir(cuzNo);
            };
            buton.Released += (_, _) => basmaCts?.Cancel();
            buton.Clicked += (_, _) =>
            {
                // The click that follows a completed long press is swallowed once, so a toggle
                // does not also open the part.
                if (uzunBasildi)
                {
                    uzunBasildi = false;
                    return;
                }
                _ = CuzBasiniAcAsync(cuzNo);
            };

            var sagTik = new TapGestureRecognizer { Buttons = ButtonsMask.Secondary };
            // A secondary-button tap toggles the read mark without opening the part.
            sagTik.Tapped += (_, _) => CuzIsaretiDegistir(cuzNo);
            buton.GestureRecognizers.Add(sagTik);

            Grid.SetColumn(buton, i % 5);
            Grid.SetRow(buton, i / 5);
            CuzIzgara.Add(buton);
            _cuzButonlari[i] = buton;
        }
        _cuzIzgaraKuruldu = true;
    }

    private void HatimGorselGuncelle()
    {
        HashSet<int> okunanlar = _depo.OkunanCuzler();
        for (int i = 0; i < _cuzButonlari.Length; i++)
        {
            Button buton = _cuzButonlari[i];
            // Array slots are checked for null before use; the grid is normally built first by
            // `HatimPaneliDoldur`.
            if (buton is not null)
                SegmentGorsel(buton, okunanlar.Contains(i + 1));
        }

        int okunan = okunanlar.Count;
        // Rounded to the nearest percent: 7 parts read gives 23.33, shown as %23, and the bar is
        // the same ratio in 0..1.
        int yuzde = (int)Math.Round(okunan * 100d / CuzHesaplayici.CuzSayisi);
        HatimOzet.Text = $"{okunan}/{CuzHesaplayici.CuzSayisi} cüz okundu  ·  %{yuzde}";
        HatimBar.Progress = okunan / (double)CuzHesaplayici.CuzSayisi;

        // The current part comes from the saved keys, not from `_oynatici`.
        int sonSure = Preferences.Get(AnahtarSonSure, 1);
        int sonAyet = Preferences.Get(AnahtarSonAyet, 1);
        KaldigiCuz.Text = $"Kaldığın yer: {CuzHesaplayici.CuzNo(sonSure, sonAyet)}. cüz";
    }
}

/*
 * Turns keyboard, wheel, picker and toolbar input into page or chapter navigation through
 * SayfaDegistirAsync, HareketUygulaAsync, SayfaAcAsync and SureAcAsync. Player events arrive off
 * the UI thread and are moved to the main thread. There, VurguUygula flags the playing row,
 * TakipSayfasiAsync moves page view to the recited verse, and keep-screen-on is reapplied. The
 * fields _sayfaNo, _gorunum, _calanSatir and _oncekiCalanSayfa carry state between these paths.
 * The last reading place lives in Preferences, and chapter audio is fetched and merged into a
 * cached file for offline listening.
 */
public partial class KuranOkuyucuSayfasi : ContentPage, IQueryAttributable
{
    // Klavye kısayolları için: açık bir katman varken kısayollar pas geçer.
    private bool PanelAcikMi => AcikKatmanVar;

    /// <summary>
    /// Acts only in page view, with a real page shown and the verse list visible. A null result
    /// from SayfaHedefi means there is no page that way, so nothing opens.
    /// </summary>
    private async Task HareketUygulaAsync(YatayHareket hareket)
    {
        if (_gorunum != OkuyucuGorunumu.Sayfa || _sayfaNo < 1 || !AyetListesi.IsVisible) return;
        var hedef = SayfaHedefi(hareket);
        if (hedef is { } sayfa)
            await SayfaAcAsync(sayfa, null, hareket, true);
    }

    private async void SayfaSecici_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // Changes made by code (_sayfaProgramatik) are skipped, so setting the picker while a page
        // opens doesn't open it twice. The index is zero-based, so index 0 opens page 1.
        if (_sayfaProgramatik || SayfaSecici.SelectedIndex < 0) return;
        await SayfaAcAsync(SayfaSecici.SelectedIndex + 1, null, null, false);
    }


    public async Task SayfaDegistirAsync(int delta)
    {
        // Without a text provider no page or verse can be resolved, so the call does nothing.
        if (_saglayici is null) return;
        try
        {
            // Sayfa görünümü: bu basımdaki komşu sayfa (ikişer basımda komşu çift).
            if (_gorunum == OkuyucuGorunumu.Sayfa && _sayfaNo > 0)
            {
                // In two-page mode the step goes from SayfaCifti.Adim, otherwise from
                // SayfaKonumu.Hedef. The slide direction follows the user's scroll-direction
                // choice and the sign of delta.
                var hedef = _ikiSayfa
                    ? SayfaCifti.Adim(_sayfaNo, ileri: delta > 0)
                    : SayfaKonumu.Hedef(_sayfaNo, delta);
                if (hedef is { } hedefSayfa)
                    await SayfaAcAsync(hedefSayfa, null,
                        SayfaKonumu.Hareket(KaydirmaYonuSec(), ileri: delta > 0), true);
                // Returns even when there is no target, so page view never falls through to the
                // text-view path below.
                return;
            }

            // Metin görünümü: son görünen ayetin sayfasından komşu sayfaya,
            // onun ilk ayetine gidilir.
            if (_aktifSure is null) return;
            // Text view anchors on the last visible verse. Its page is stepped by delta, and the
            // first verse listed for the target page gives the chapter and verse to open. An empty
            // list leaves the reader in place.
            var kok = SayfaKonumu.AyettenSayfaya(await _saglayici.AyetinSayfasiAsync(_aktifSure.No, _sonGorunenAyetNo));
            if (kok is not { } kokSayfa) return;
            var komsuSayfa = SayfaKonumu.Hedef(kokSayfa, delta);
            if (komsuSayfa is not { } komsu) return;
            var liste = await _saglayici.SayfaAyetleriAsync(komsu);
            if (liste.Count > 0)
                await SureAcAsync(liste[0].SureNo, liste[0].AyetNo);
        }
        catch (Exception) { /* sayfa hareketi akışı bozmamalı */ }
    }

    /// <summary>
    /// Opens the page holding the verse, with that verse as focus and no slide. An unknown page
    /// leaves the view unchanged.
    /// </summary>
    private async Task SayfaIcinAyetAcAsync(int sure, int ayet)
    {
        if (_saglayici is null) return;
        var sayfa = SayfaKonumu.AyettenSayfaya(await _saglayici.AyetinSayfasiAsync(sure, ayet));
        if (sayfa is { } s) await SayfaAcAsync(s, (sure, ayet), null, false);
    }

    /// Takip: okunan ayet gösterilen sayfada değilse sayfa görünümü o ayetin
    /// sayfasına geçer.
    private async Task TakipSayfasiAsync(int sureNo, int ayetNo)
    {
        try
        {
            if (_gorunum != OkuyucuGorunumu.Sayfa || _saglayici is null || _sayfaNo < 1) return;

            int calanSayfa;
            // If the recited verse is already among the rows on screen, the current page is the
            // target and no turn follows.
            if (TumSatirlar().Any(a => a.SureNo == sureNo && a.AyetNo == ayetNo))
                calanSayfa = _sayfaNo;
            else if (SayfaKonumu.AyettenSayfaya(await _saglayici.AyetinSayfasiAsync(sureNo, ayetNo)) is { } ham)
            {
                // İkişer basımda ayet gösterilen çiftin içindeyse çift yerinde kalır.
                if (_ikiSayfa && SayfaCifti.Cift(ham) is { } c && c.Onceki == _sayfaNo) calanSayfa = c.Onceki;
                else calanSayfa = ham;
            }
            else return;

            // _oncekiCalanSayfa is overwritten before the check, so the next recited verse is
            // compared with this one's page. TakipHedefi weighs the shown page, the previous page
            // and the new one, and a null result means stay.
            var onceki = _oncekiCalanSayfa;
            _oncekiCalanSayfa = calanSayfa;
            if (SayfaKonumu.TakipHedefi(_sayfaNo, onceki, calanSayfa) is not { } hedef) return;
            // Kaydırma yönü hedef sayfanın gösterilen sayfaya göre konumundan.
            var hareket = SayfaKonumu.Hareket(KaydirmaYonuSec(), ileri: hedef > _sayfaNo);
            await SayfaAcAsync(hedef, (sureNo, ayetNo), hareket, true);
        }
        catch (Exception) { /* Takip akış tamamlamayı bozmamalı */ }
    }

    private async Task SonYereGitAsync(int sure, int ayet, bool sayfayiKullan = true)
    {
        var sayfa = Preferences.Get(AnahtarSonSayfa, 0);
        // The saved page is used only when asked, in page view, and when it lies in 1..604. The
        // default 0 falls back to opening the chapter in text at the verse.
        if (sayfayiKullan && _gorunum == OkuyucuGorunumu.Sayfa && sayfa is >= 1 and <= SayfaGezinme.SayfaSayisi)
        {
            // An idle player, or one playing another chapter, is stopped and the follow memory
            // cleared, so follow mode can't pull away from the restored page.
            if (!_oynatici.Etkin || _oynatici.SureNo != sure) _oynatici.Durdur();
            _oncekiCalanSayfa = null;
            await SayfaAcAsync(sayfa, (sure, ayet), null, false);
        }
        else await SureAcAsync(sure, ayet);
    }

    /// Kayıtlı son yer hâlâ bu ayetse ayetin sayfasını son sayfa olarak
    /// kaydeder ve devam kartını günceller.
    private async Task SonSayfayiEsitleAsync(int sure, int ayet)
    {
        try
        {
            if (_saglayici is null) return;
            if (SayfaKonumu.AyettenSayfaya(await _saglayici.AyetinSayfasiAsync(sure, ayet)) is not { } s) return;
            // The saved chapter and verse are checked after the page lookup's await. If the last
            // place changed meanwhile, the stale page is not written.
            if (Preferences.Get(AnahtarSonSure, 0) != sure || Preferences.Get(AnahtarSonAyet, 0) != ayet) return;
            Preferences.Set(AnahtarSonSayfa, s);
            // Falls back to "Sûre N" when the chapter list lacks the number; for example, chapter
            // 2 not loaded gives "Sûre 2".
            var sureAd = _sureler.FirstOrDefault(x => x.No == sure)?.TurkceAd ?? $"Sûre {sure}";
            DevamKartiniGuncelle(sure, sureAd, ayet);
        }
        catch (Exception) { /* sayfa bilgisi yoksa eski anahtarla gidilir */ }
    }

    private void EkranAcikUygula()
    {
        try
        {
            // Ayar kapalıysa ekran hiç açık tutulmaz; Windows'ta yalnız sürekli
            // çalarken açık tutulur.
            var acik = Preferences.Get(AnahtarEkranAcik, true);
            var oynatiliyor = _oynatici.Kip == OynaticiKipi.Sure && _oynatici.Etkin;
            // Example: with the setting on, Windows with paused playback gives false, while
            // Android gives true whatever the player does.
            DeviceDisplay.Current.KeepScreenOn = acik && (DeviceInfo.Platform != DevicePlatform.WinUI || oynatiliyor);
        }
        catch (Exception) { /* bazı platformlarda desteklenmeyebilir */ }
    }

    private static void EkranAcikBirak()
    {
        // Clears keep-screen-on without reading the preference. Platforms without support throw,
        // and that is ignored.
        try { DeviceDisplay.Current.KeepScreenOn = false; } catch (Exception) { }
    }

    private void EkranAcik_Toggled(object? sender, ToggledEventArgs e)
    {
        // Toggles set by code are ignored, so loading the switch doesn't rewrite the preference.
        if (_ekranAcikProgramatik) return;
        Preferences.Set(AnahtarEkranAcik, e.Value);
        EkranAcikUygula();
    }

    private async void OncekiSure_Clicked(object? sender, EventArgs e)
        => await SureyeGecAsync(_aktifSure is null ? null : SureGezinme.Onceki(_aktifSure.No));

    private async void SonrakiSure_Clicked(object? sender, EventArgs e)
        => await SureyeGecAsync(_aktifSure is null ? null : SureGezinme.Sonraki(_aktifSure.No));

    /// <summary>
    /// A null target returns at once. Otherwise the chapter opens at verse 1 and the list scrolls
    /// to the top.
    /// </summary>
    private async Task SureyeGecAsync(int? hedef)
    {
        if (hedef is not { } sureNo) return;
        try
        {
            await SureAcAsync(sureNo, 1);
            HedefeKaydirAsync(0);
        }
        catch (Exception) { }
    }

    private async Task CuzBasiniAcAsync(int cuzNo)
    {
        try
        {
            // The juz start comes from CuzHesaplayici. The hatim panel closes only after the
            // chapter opens, so a failure leaves it open.
            var b = CuzHesaplayici.Baslangici(cuzNo);
            await SureAcAsync(b.SureNo, b.AyetNo);
            await PaneliKapat(HatimOverlay, HatimPanel, HatimScrim);
        }
        catch (Exception) { }
    }

    private void CuzIsaretiDegistir(int cuzNo)
    {
        // Storage changes first, then progress listeners are told, then the hatim visuals are
        // redrawn.
        _depo.CuzDegistir(cuzNo);
        _ilerleme.HatimDegistiBildir();
        HatimGorselGuncelle();
    }

    private void CuzIpucuGoster()
    {
        // İpucu yalnız ilk kez gösterilir; metin platforma göre değişir.
        var goster = !Preferences.Get(AnahtarCuzIpucu, false);
        CuzIpucu.IsVisible = goster;
        if (!goster) return;
        CuzIpucuMetin.Text = DeviceInfo.Platform == DevicePlatform.WinUI
            ? "İpucu: dokun = cüzün başını aç · sağ tık = okundu işareti."
            : "İpucu: dokun = cüzün başını aç · uzun bas = okundu işareti.";
        // The flag is set as soon as the hint is shown, so every later call hides it.
        Preferences.Set(AnahtarCuzIpucu, true);
    }


    /// Klavye ve tekerlek kısayollarını sayfaya bağlar.
    private void KlavyeBagla()
    {
        // Shortcuts are wired only when _klavyeGorunur is set. Any earlier handler is disposed
        // first, so two never listen at once.
        if (!_klavyeGorunur) return;
#if WINDOWS
        try
        {
            _klavye?.Dispose();
            _klavye = new HusuVakti.App.WinUI.OkuyucuKlavye(
                KisayolIsle,
                adim => TekerlekIsle(adim));
            _klavye.Baglan(this);
        }
        catch (Exception) { /* erişilebilirlik yardımcı — sessizce geç */ }
#endif
    }

    private void KlavyeCoz()
    {
#if WINDOWS
        _klavye?.Dispose();
        _klavye = null;
#endif
    }

#if WINDOWS

    /// <summary>
    /// Returns true when the key was handled and false to let it pass on.
    /// </summary>
    private bool KisayolIsle(HusuVakti.App.WinUI.OkuyucuKisayol kisayol)
    {
        var okuma = OkumaKontrolleri.IsVisible && AyetListesi.IsVisible;
        switch (kisayol)
        {
            case HusuVakti.App.WinUI.OkuyucuKisayol.Kapat:
                // Escape closes an open overlay first, then clears a non-empty verse search, then
                // goes back. Outside reading it isn't handled.
                if (AcikKatmanVar) { GeriAsync(); return true; }
                if (OkumaKontrolleri.IsVisible)
                {
                    // Ayet arama açık: önce onu sil, sonra geri.
                    if (AyetAramaKutusu.Text is { Length: > 0 })
                    {
                        AyetAramaKutusu.Text = "";
                        return true;
                    }
                    GeriAsync();
                    return true;
                }
                return false;

            case HusuVakti.App.WinUI.OkuyucuKisayol.Sol:
            case HusuVakti.App.WinUI.OkuyucuKisayol.Sag:
            {
                if (PanelAcikMi || !okuma) return false;
                var hareket = kisayol == HusuVakti.App.WinUI.OkuyucuKisayol.Sol ? YatayHareket.Sol : YatayHareket.Sag;
                if (_gorunum == OkuyucuGorunumu.Sayfa)
                {
                    // Sayfa görünümü: yön tuşu jestle aynı yolu izler.
                    _ = HareketUygulaAsync(hareket);
                    return true;
                }
                // Metin görünümü: önceki/sonraki ayet; yön kaydırma yönü tercihine göre.
                var sonraki = (hareket == YatayHareket.Sol) == (KaydirmaYonuSec() == KaydirmaYonu.Ters);
                AyetKaydir(sonraki);
                return true;
            }
            case HusuVakti.App.WinUI.OkuyucuKisayol.Bosluk:
                if (PanelAcikMi || !OkumaKontrolleri.IsVisible) return false;
                _ = OynatDuraklatAsync();
                return true;
            case HusuVakti.App.WinUI.OkuyucuKisayol.Ara:
                if (PanelAcikMi) return false;
                if (OkumaKontrolleri.IsVisible) AyetAramaKutusu.Focus();
                else AramaKutusu.Focus();
                return true;
            case HusuVakti.App.WinUI.OkuyucuKisayol.Git:
                if (PanelAcikMi) return false;
                if (okuma && _gorunum == OkuyucuGorunumu.Sayfa)
                {
                    // The picker's native ComboBox is focused and dropped open so a page can be
                    // chosen by keyboard. Without one the picker just gets focus. Outside page
                    // reading, Git opens the hatim panel.
                    var widget = SayfaSecici.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.ComboBox;
                    if (widget is not null)
                    {
                        widget.Focus(Microsoft.UI.Xaml.FocusState.Keyboard);
                        widget.IsDropDownOpen = true;
                    }
                    else SayfaSecici.Focus();
                }
                else HatimPaneliAc_Clicked(null, EventArgs.Empty);
                return true;
            default:
                return false;
        }
    }
#endif

    /// Metin görünümünde son görünen ayetten bir sonraki/önceki.
    private void AyetKaydir(bool ileri)
    {
        if (_ayetler.Count == 0) return;
        // FindIndex gives -1 when the last visible verse isn't listed, and Max turns that into 0.
        // Clamp keeps the step inside the list. Example: index 0 stepping back clamps -1 to 0,
        // which equals the current index, so nothing scrolls.
        var simdiki = Math.Max(0, _ayetler.ToList().FindIndex(a => a.AyetNo == _sonGorunenAyetNo));
        var yeni = Math.Clamp(simdiki + (ileri ? 1 : -1), 0, _ayetler.Count - 1);
        if (yeni == simdiki) return;
        _sonGorunenAyetNo = _ayetler[yeni].AyetNo;
        try { AyetListesi.ScrollTo(yeni, -1, ScrollToPosition.Start, animate: AnimasyonAcik); }
        catch { }
    }

    /// Boşluk: çalıyorsa duraklat, duraklatıldıysa devam et, hiç çalmıyorsa
    /// aktif sûreyi çal.
    private async Task OynatDuraklatAsync()
    {
        try
        {
            // While loading, Space is ignored. When the player is idle, it plays the open chapter
            // through SureCalAsync; with no chapter open, nothing happens.
            switch (_oynatici.Durum)
            {
                case OynaticiDurumu.Caliyor: _oynatici.Duraklat(); break;
                case OynaticiDurumu.Duraklatildi: _oynatici.Devam(); break;
                case OynaticiDurumu.Yukleniyor: break;
                default:
                    if (_aktifSure is { } s) await _oynatici.SureCalAsync(s.No);
                    break;
            }
        }
        catch (Exception) { }
    }

    /// Tekerlek ardışık küçük adımlarla akar — kilit penceresi bir hareketi
    /// tek sayfa değişimine indirger.
    private bool TekerlekIsle(int adim)
    {
        // Returns false outside page view or with a panel open, so the wheel scrolls normally.
        if (_gorunum != OkuyucuGorunumu.Sayfa || _sayfaNo < 1 || !AyetListesi.IsVisible || PanelAcikMi)
            return false;
        var simdi = Environment.TickCount64;
        // Inside the lock window it returns true, swallowing the step without turning.
        if (!TekerlekMantigi.KilitAcik(simdi, _sonKaydirmaMs)) return true;
        // The time is recorded only when a turn happens, so the window is measured from the last
        // turn.
        _sonKaydirmaMs = simdi;
        _ = HareketUygulaAsync(SayfaKonumu.Hareket(KaydirmaYonuSec(), ileri: adim > 0));
        return true;
    }

    // ——— Çubuk: sûre / sayfa geçişi ———

    private async void Cubuk_SayfaIleri() => await SayfaDegistirAsync(+1);

    private async void Cubuk_SayfaGeri() => await SayfaDegistirAsync(-1);

    private async void Cubuk_SureGecis(int sureNo)
    {
        try { await SureAcAsync(sureNo, 1); HedefeKaydirAsync(0); } catch (Exception) { }
    }

    /// <summary>
    /// Runs on every player state change. Keep-screen-on depends on play mode, so it is reapplied
    /// along with the highlight.
    /// </summary>
    private void SesGorselGuncelle()
    {
        if (!_oynatici.Etkin) _oncekiCalanSayfa = null; // seslendirme bittiğinde takip de biter (yeni sûrede tetiklenmesin)
        EkranAcikUygula();
        VurguUygula();
    }

    // Oynatıcı olayları arka iş parçacığından gelebildiğinden önce ana iş
    // parçacığına aktarılır.
    private void Oynatici_DurumDegisti() => MainThread.BeginInvokeOnMainThread(SesGorselGuncelle);

    private void Oynatici_CalanAyetDegisti(int sureNo, int ayetNo) =>
        MainThread.BeginInvokeOnMainThread(() =>
        {
            VurguUygula();
            // Sayfa görünümü okunan ayetin sayfasını takip eder.
            if (_gorunum == OkuyucuGorunumu.Sayfa && ayetNo > 0)
                _ = TakipSayfasiAsync(sureNo, ayetNo);
            // Sürekli çalmada ya da ezberde çalan ayet listenin görünür
            // alanına getirilir.
            if (ayetNo > 0 && (_oynatici.Kip == OynaticiKipi.Sure || _oynatici.EzberEtkin))
            {
                // The playing row is searched in AyetListesi first, then in AyetListesiSol. A row
                // found in neither is not scrolled.
                var satir = _calanSatir;
                if (satir is not null)
                {
                    var i = _ayetler.IndexOf(satir);
                    if (i >= 0) { try { AyetListesi.ScrollTo(i, -1, ScrollToPosition.MakeVisible, animate: true); } catch { } }
                    else
                    {
                        var j = _ayetlerSol.IndexOf(satir);
                        if (j >= 0) { try { AyetListesiSol.ScrollTo(j, -1, ScrollToPosition.MakeVisible, animate: true); } catch { } }
                    }
                }
            }
        });

    private void Oynatici_HataOlustu(string mesaj) =>
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try { await DisplayAlertAsync("Uyarı", mesaj, "Tamam"); } catch (Exception) { }
        });


    /// Ayet vurgusu eklenir/kaldırılır — liste hiçbir zaman yeniden doldurulmaz,
    /// böylece kaydırma konumu korunur.
    private void VurguUygula()
    {
        AyetSatiri? hedef = null;
        // A row is targeted only when the player is active and has both a chapter and a verse;
        // otherwise the highlight clears.
        if (_oynatici.SureNo > 0 && _oynatici.CalanAyet > 0 && _oynatici.Etkin)
            hedef = TumSatirlar().FirstOrDefault(a => a.SureNo == _oynatici.SureNo && a.AyetNo == _oynatici.CalanAyet);
        // The old row is unflagged only if it differs from the target. The target shows as playing
        // only in the Caliyor state, so a paused verse stays targeted but unlit.
        if (_calanSatir is not null && !ReferenceEquals(_calanSatir, hedef))
            _calanSatir.Caliyor = false;
        _calanSatir = hedef;
        if (hedef is not null)
            hedef.Caliyor = _oynatici.Durum == OynaticiDurumu.Caliyor;
    }

    /// Eski "çalan" satır referansını düşürür.
    private void TemizleCalanAyet()
    {
        // Unflags the row before dropping it, so no row keeps a playing mark.
        if (_calanSatir is not null)
        {
            _calanSatir.Caliyor = false;
            _calanSatir = null;
        }
    }

    /// Sûrenin ayet seslerini alıp birleşik sese dönüştürür. Ses verisi yoksa
    /// uyarı verir ve null döner.
    private async Task<BirlesikSure?> BirlesikHazirlaAsync(int sureNo, IProgress<(int Done, int Total)>? ilerleme = null)
    {
        IReadOnlyList<AyetSesi> sesler;
        try
        {
            // The verse count passed is that of the open surah (not of the loaded rows, which in
            // page view are the page's), so the open surah must be sureNo.
            sesler = await _sesKiraat.SureSesleriAsync(sureNo, _aktifSure!.AyetSayisi);
        }
        catch (SesKiraatVerisiYokException ex)
        {
            await DisplayAlertAsync("Uyarı", "Ses alınamadı: " + ex.Message, "Tamam");
            return null;
        }

        // An empty result returns null without merging. Only SesKiraatVerisiYokException is caught
        // above; other errors reach the caller.
        return sesler.Count == 0 ? null : await _onbellek.SureyiBirlestirAsync(sureNo, sesler, ilerleme);
    }

    private async void SureIndir_Clicked(object? sender, EventArgs e)
    {
        if (_aktifSure is null) { await DisplayAlert("Uyarı", "Lütfen önce bir sûre açın.", "Tamam"); return; }
        try
        {
            SureIndirButonu.IsEnabled = false;
            SureIndirButonu.Text = "İndiriliyor…";
            var ilerleme = new Progress<(int Done, int Total)>(t => MainThread.BeginInvokeOnMainThread(() =>
            {
                // The percent is Done*100/Total rounded, with Total floored at 1 to avoid dividing
                // by zero. Example: 7 of 20 gives 35, and 0 of 0 gives 0.
                int yuzde = (int)Math.Round((double)t.Done * 100 / Math.Max(1, t.Total));
                SureIndirButonu.Text = $"İndiriliyor %{yuzde}";
            }));
            var hazir = await BirlesikHazirlaAsync(_aktifSure.No, ilerleme);
            // A null result follows the no-data alert shown inside BirlesikHazirlaAsync, so none is
            // shown twice. The button text is reset here, and finally re-enables the button on every path.
            if (hazir is null)
            {
                SureIndirButonu.Text = "⤓ İndir"; return;
            }
            SureIndirButonu.Text = "İndirildi ✓";
            await DisplayAlert("Başarılı", _aktifSure.TurkceAd + " sûreyi çevrimdışı dinlemeye hazır.", "Tamam");
        }
        catch (SesIndirmeException ex) { await DisplayAlert("Hata", "Ses hazırlanamadı: " + ex.Message, "Tamam"); SureIndirButonu.Text = "⤓ İndir"; }
        catch (Exception ex) { await DisplayAlert("Hata", "Beklenmeyen hata: " + ex.Message, "Tamam"); SureIndirButonu.Text = "⤓ İndir"; }
        finally { SureIndirButonu.IsEnabled = true; }
    }

    /// "İndir" düğmesinin metni: sûrenin birleşik sesi diskte varsa "İndirildi".
    private void SureIndirButonuDurumunuGuncelle(int sureNo)
    {
        // Reflects only whether the merged file is on disk, not a download in progress.
        SureIndirButonu.Text = _onbellek.BirlesikVarMi(sureNo) ? "İndirildi ✓" : "⤓ İndir";
    }

}

/*
 * The page view and the settings sheet. SayfaAcAsync shows one Mushaf page, or on a wide screen
 * the odd-even spread, from a small page cache, and keeps the pickers, the surah header and the
 * last-read place in step; a newer request makes an older one drop its result. The settings
 * sheet's handlers write the reader preferences that the constructor reads, and GorselleriYenile
 * carries sizes, line spacing and layers to every row and redraws the segment buttons. The
 * memorisation panel is docked under the lists while _ezberPanelAcik is set.
 */
public partial class KuranOkuyucuSayfasi
{
    private static bool AnimasyonAcik => Controls.NabizYardimcisi.AnimasyonlarAcik();

    private IEnumerable<AyetSatiri> TumSatirlar() => _ayetler.Concat(_ayetlerSol);

    private KaydirmaYonu KaydirmaYonuSec() => SayfaKonumu.YonSec(_kaydirmaTers);

    /// <summary>Satır aralığı seviyesinin (0 dar, 1 normal, 2 geniş) Arapça ve meal satır yükseklikleri.</summary>
    private static (double arapca, double meal) SatirCifti(int seviye) => seviye switch
    {
        0 => (1.5, 1.2),
        2 => (2.2, 1.7),
        _ => (1.8, 1.4),
    };

    private void YukleniyorGoster(bool goster) => Yukleniyor.IsVisible = Yukleniyor.IsRunning = goster;

    /// <summary>
    /// Yatay hareketin sayfa hedefi; ikişer sayfada bir çift atlanır. O yönde sayfa yoksa null.
    /// </summary>
    private int? SayfaHedefi(YatayHareket hareket) => _ikiSayfa
        ? SayfaCifti.Adim(_sayfaNo, ileri: (hareket == YatayHareket.Sag) == (KaydirmaYonuSec() == KaydirmaYonu.Mushaf))
        : SayfaGezinme.KaydirmaHedefi(_sayfaNo, KaydirmaYonuSec(), hareket);

    /// <summary>
    /// Sayfa görünümünün motoru. Sayfayı (geniş ekranda tek sayılı sayfayla başlayan çifti) yükler,
    /// satırları kurar, sûre bilgisini ve seçicileri günceller, odak âyetine kaydırır.
    /// </summary>
    private async Task SayfaAcAsync(int sayfa, (int Sure, int Ayet)? odak, YatayHareket? hareket, bool animasyon)
    {
        if (_saglayici is null) return;
        int istek = ++_sayfaIstek;
        bool iki = SayfaCifti.GenisMi(Width);
        int ilk = iki && SayfaCifti.Cift(sayfa) is { } cift ? cift.Onceki : SayfaGezinme.Kistir(sayfa);
        try
        {
            YukleniyorGoster(true);
            await SayfaSeciciKurAsync();
            IReadOnlyList<AyetGorunumu> sag = await SayfaGetirAsync(ilk);
            IReadOnlyList<AyetGorunumu> sol = iki ? await SayfaGetirAsync(ilk + 1) : System.Array.Empty<AyetGorunumu>();
            // Beklerken yeni bir sayfa istendiyse bu sonuç bırakılır.
            if (istek != _sayfaIstek || sag.Count == 0) return;

            // Peş peşe ileri geçişte bırakılan sayfa (ikişer sayfada ikisi de) okundu sayılır.
            int ayrilan = _ikiSayfa ? _sayfaNo + 1 : _sayfaNo;
            if (SayfaKonumu.SayfaOkunduSayilir(ayrilan, ilk))
                for (int s = _sayfaNo; s <= ayrilan; s++) _ilerleme.SayfaOkundu(s);

            _sayfaNo = ilk;
            _ikiSayfa = iki;
            SatirlariDoldur(_ayetler, sag);
            SatirlariDoldur(_ayetlerSol, sol);
            var (sureNo, ayetNo) = odak ?? (sag[0].SureNo, sag[0].AyetNo);
            Sure sure = _sureler.FirstOrDefault(s => s.No == sureNo) ?? _sureler[0];
            _aktifSure = sure;
            _sonGorunenAyetNo = ayetNo;
            Cubuk.BaglamAyarla(sure.No, sure.TurkceAd);
            SureBaslik.Text = $"{sure.No}. {sure.TurkceAd}  ·  sayfa {ilk}" + (iki ? $"–{ilk + 1}" : "");

            _pickerProgramatik = true;
            // Âyet seçicisi yalnız sûre değişince yeniden kurulur.
            if (_ayetSeciciSure != sure.No)
            {
                AyetSecici.ItemsSource = Enumerable.Range(1, sure.AyetSayisi).Select(i => i.ToString()).ToList();
                _ayetSeciciSure = sure.No;
            }
            SureSecici.SelectedIndex = _sureler.ToList().FindIndex(s => s.No == sure.No);
            _pickerProgramatik = false;
            _sayfaProgramatik = true;
            SayfaSecici.SelectedIndex = ilk - 1;
            _sayfaProgramatik = false;

            SureUclariniGuncelle();
            SureIndirButonuDurumunuGuncelle(sure.No);
            ModuAyarla(true);
            IkiSayfaDuzeniUygula();
            SesGorselGuncelle();

            // Yeni sayfa hareket yönünden kayarak gelir: sağa harekette soldan, sola harekette sağdan.
            if (animasyon && hareket is { } h && AnimasyonAcik)
            {
                AyetListesi.TranslationX = AyetListesiSol.TranslationX = h == YatayHareket.Sag ? -Width : Width;
                _ = AyetListesi.TranslateToAsync(0, 0, 250, Easing.CubicOut);
                _ = AyetListesiSol.TranslateToAsync(0, 0, 250, Easing.CubicOut);
            }
            int hedefIndex = _ayetler.ToList().FindIndex(a => a.SureNo == sureNo && a.AyetNo == ayetNo);
            if (hedefIndex > 0)
                _ = HedefeKaydirAsync(hedefIndex);

            // Önbellekte yalnız gösterilen sayfalar ve komşuları kalır.
            var tut = SayfaKonumu.TutulacakSayfalar(ilk).Concat(SayfaKonumu.TutulacakSayfalar(ilk + 1)).ToHashSet();
            foreach (int eski in _sayfaOnbellek.Keys.Where(k => !tut.Contains(k)).ToList())
                _sayfaOnbellek.Remove(eski);
            SonOkunaniKaydet();
        }
        finally
        {
            YukleniyorGoster(false);
        }
    }

    private async Task<IReadOnlyList<AyetGorunumu>> SayfaGetirAsync(int sayfa)
    {
        if (!_sayfaOnbellek.TryGetValue(sayfa, out var ayetler))
            _sayfaOnbellek[sayfa] = ayetler = await _saglayici!.SayfaAyetleriAsync(sayfa);
        return ayetler;
    }

    /// <summary>
    /// Sayfa seçicisi bir kez kurulur; cüz aralıklarının hepsi bulunduysa her sayfanın cüzü de yazılır.
    /// </summary>
    private async Task SayfaSeciciKurAsync()
    {
        if (_sayfaSeciciKuruldu || _saglayici is null) return;
        _sayfaSeciciKuruldu = true;
        var araliklar = new List<SayfaAraligi>();
        for (int cuz = 1; cuz <= CuzHesaplayici.CuzSayisi; cuz++)
            if (await _saglayici.CuzSayfaAraligiAsync(cuz) is { } aralik) araliklar.Add(aralik);
        if (araliklar.Count == CuzHesaplayici.CuzSayisi) _cuzAraliklari = araliklar;
        SayfaSecici.ItemsSource = Enumerable.Range(1, SayfaGezinme.SayfaSayisi)
            .Select(s => SayfaKonumu.CuzBul(s, _cuzAraliklari) is { } c ? $"{s}. sayfa · {c}. cüz" : $"{s}. sayfa")
            .ToList();
    }

    private void SatirlariDoldur(ObservableCollection<AyetSatiri> hedef, IReadOnlyList<AyetGorunumu> ayetler)
    {
        var (arapcaSatir, mealSatir) = SatirCifti(_satirSeviye);
        hedef.Clear();
        foreach (AyetGorunumu ayet in ayetler)
        {
            var satir = new AyetSatiri(ayet, _arapcaBoyut, _mealBoyut, arapcaSatir, mealSatir);
            satir.EzberGizliAyarla(_ezberArapcaGizli, _tercih);
            satir.YerImi = _depo.YerImiVar(ayet.SureNo, ayet.AyetNo);
            // Sayfada başlayan sûrenin adı ilk âyetinin üstünde gösterilir.
            if (ayet.AyetNo == 1 && _sureler.FirstOrDefault(s => s.No == ayet.SureNo) is { } sure)
                satir.SureBasligiAta($"{sure.No}. {sure.TurkceAd}");
            hedef.Add(satir);
        }
    }

    /// <summary>Genişlik iki sayfa eşiğini geçtiyse açık sayfa yeni düzende yeniden açılır.</summary>
    private void IkiSayfaEsigiKontrol()
    {
        if (_gorunum == OkuyucuGorunumu.Sayfa && _sayfaNo > 0 && SayfaCifti.GenisMi(Width) != _ikiSayfa)
            _ = SayfaAcAsync(_sayfaNo, null, null, false);
    }

    private void IkiSayfaDuzeniUygula()
    {
        AyetListesiSol.IsVisible = _ikiSayfa && AyetListesi.IsVisible;
        Grid.SetColumnSpan(AyetListesi, _ikiSayfa ? 1 : 2);
        SayfaYonuGuncelle();
    }

    /// <summary>
    /// Mushaf yönünde çiftin ilk sayfası (AyetListesi) sağda, ikincisi solda; Ters yönde tersi.
    /// </summary>
    private void SayfaYonuGuncelle()
    {
        bool mushaf = KaydirmaYonuSec() == KaydirmaYonu.Mushaf;
        Grid.SetColumn(AyetListesi, _ikiSayfa && mushaf ? 1 : 0);
        Grid.SetColumn(AyetListesiSol, mushaf ? 0 : 1);
    }

    /// <summary>İlk ve son sûrede önceki / sonraki sûre düğmesi kapanır.</summary>
    private void SureUclariniGuncelle()
    {
        OncekiSureDugmesi.IsEnabled = _aktifSure is { } s && SureGezinme.Onceki(s.No) is not null;
        SonrakiSureDugmesi.IsEnabled = _aktifSure is { } t && SureGezinme.Sonraki(t.No) is not null;
    }

    /// <summary>
    /// Boyut, satır aralığı ve katmanları bütün satırlara taşır, ayar düğmelerini yeniden boyar.
    /// </summary>
    private void GorselleriYenile()
    {
        var (arapcaSatir, mealSatir) = SatirCifti(_satirSeviye);
        foreach (AyetSatiri satir in TumSatirlar())
        {
            satir.ArapcaBoyut = _arapcaBoyut;
            satir.MealBoyut = _mealBoyut;
            satir.ArapcaSatir = arapcaSatir;
            satir.MealSatir = mealSatir;
            satir.TercihUygula(_tercih);
        }
        SegmentGorsel(KatmanArapca, _tercih.Arapca);
        SegmentGorsel(KatmanOkunus, _tercih.Okunus);
        SegmentGorsel(KatmanMeal, _tercih.Meal);
        SegmentGorsel(TemaGunduz, TemaYonetici.Aktif == Tema.Gunduz);
        SegmentGorsel(TemaGece, TemaYonetici.Aktif == Tema.Gece);
        SegmentGorsel(TemaSepia, TemaYonetici.Aktif == Tema.Sepia);
        GorunumSegmentGuncelle();
    }

    private void GorunumSegmentGuncelle()
    {
        SegmentGorsel(GorunumAyet, _gorunum == OkuyucuGorunumu.Ayet);
        SegmentGorsel(GorunumSayfa, _gorunum == OkuyucuGorunumu.Sayfa);
    }

    private static void SegmentGorsel(Button buton, bool secili)
    {
        buton.BackgroundColor = secili ? Renk("OkuyucuVurgu") : Colors.Transparent;
        buton.TextColor = Renk(secili ? "OkuyucuVurguMetin" : "OkuyucuMetin");
        buton.BorderColor = Renk("OkuyucuCizgi");
        buton.BorderWidth = secili ? 0 : 1;
    }

    /// <summary>Hatim panelindeki yer imleri; dokunulan âyet açılır ve panel kapanır.</summary>
    private void YerImiListesiDoldur()
    {
        YerImiListesi.Clear();
        foreach (var (sure, ayet) in _depo.YerImleri())
        {
            string ad = _sureler.FirstOrDefault(s => s.No == sure)?.TurkceAd ?? $"Sûre {sure}";
            var buton = new Button
            {
                Text = $"★ {sure}. {ad} · {ayet}. âyet",
                FontSize = 14,
                MinimumHeightRequest = 44,
                CornerRadius = 10,
            };
            SegmentGorsel(buton, false);
            buton.Clicked += async (_, _) =>
            {
                await SureAcAsync(sure, ayet);
                await PaneliKapat(HatimOverlay, HatimPanel, HatimScrim);
            };
            YerImiListesi.Add(buton);
        }
        if (YerImiListesi.Count == 0)
            YerImiListesi.Add(new Label { Text = "Henüz yer imi yok; âyetteki ☆ ile eklenir.", FontSize = 13, TextColor = Renk("OkuyucuMuted") });
    }

    /// <summary>
    /// Ezber panelinin "Arapçayı gizle" denetçisi: okunuş ve meal kapalıyken gizleme reddedilir.
    /// </summary>
    private bool EzberArapcaGizle(bool gizle)
    {
        if (gizle && !_tercih.Okunus && !_tercih.Meal) return false;
        _ezberArapcaGizli = gizle;
        foreach (AyetSatiri satir in TumSatirlar())
            satir.EzberGizliAyarla(gizle, _tercih);
        return true;
    }

    /// <summary>Panel kapanınca gizlenen Arapça geri gelir, anahtarı görünmeyen bir gizleme kalmaz.</summary>
    private Task EzberPaneliKapatAsync()
    {
        _ezberPanelAcik = false;
        EzberPanel.IsVisible = false;
        EzberPanel.GizleSifirla();
        return Task.CompletedTask;
    }

    // Ezber bitince ya da durdurulunca gizlenen Arapça geri gelir.
    private void Oynatici_EzberBitti() => MainThread.BeginInvokeOnMainThread(EzberPanel.GizleSifirla);

    // ----- Ayar paneli -----

    /// <summary>± düğmelerinin CommandParameter'ı: "-1" ya da "1".</summary>
    private static int Yon(object? sender) => sender is Button { CommandParameter: string p } ? int.Parse(p) : 0;

    private void ArapcaBoyut_Clicked(object? sender, EventArgs e)
    {
        _arapcaBoyut = Kistir(_arapcaBoyut + Yon(sender) * ArapcaAdim, ArapcaMin, ArapcaMax);
        Preferences.Set(AnahtarArapcaBoyut, _arapcaBoyut);
        GorselleriYenile();
    }

    private void MealBoyut_Clicked(object? sender, EventArgs e)
    {
        _mealBoyut = Kistir(_mealBoyut + Yon(sender) * MealAdim, MealMin, MealMax);
        Preferences.Set(AnahtarMealBoyut, _mealBoyut);
        GorselleriYenile();
    }

    private void SatirAraligi_Clicked(object? sender, EventArgs e)
    {
        _satirSeviye = Math.Clamp(_satirSeviye + Yon(sender), 0, 2);
        Preferences.Set(AnahtarSatir, _satirSeviye);
        GorselleriYenile();
    }

    /// <summary>Son açık katman kapatılamaz (GorunumTercihi reddeder).</summary>
    private void Katman_Clicked(object? sender, EventArgs e)
    {
        if (sender is Button { CommandParameter: string p } && Enum.TryParse(p, out GorunumParcasi parca))
            _tercih.DegistirAcKapa(parca);
        GorselleriYenile();
    }

    /// <summary>Açık sûre yeni görünümde, son görünen âyetten yeniden açılır.</summary>
    private async void Gorunum_Clicked(object? sender, EventArgs e)
    {
        var yeni = ReferenceEquals(sender, GorunumSayfa) ? OkuyucuGorunumu.Sayfa : OkuyucuGorunumu.Ayet;
        if (yeni == _gorunum) return;
        _gorunum = yeni;
        Preferences.Set(AnahtarGorunum, yeni == OkuyucuGorunumu.Sayfa ? 1 : 0);
        GorunumSegmentGuncelle();
        if (_aktifSure is { } sure)
            await SureAcAsync(sure.No, _sonGorunenAyetNo);
    }

    private void KaydirmaTers_Toggled(object? sender, ToggledEventArgs e)
    {
        if (_kaydirmaProgramatik) return;
        _kaydirmaTers = e.Value;
        Preferences.Set(AnahtarKaydirmaTers, e.Value);
        SayfaYonuGuncelle();
    }

    // TemaYonetici.Degisti → Tema_Degisti → GorselleriYenile.
    private void Tema_Clicked(object? sender, EventArgs e)
    {
        if (sender is Button { CommandParameter: string p } && Enum.TryParse(p, out Tema tema))
            TemaYonetici.Uygula(tema);
    }

    private async void EzberAc_Clicked(object? sender, EventArgs e)
    {
        if (_aktifSure is not { } sure) return;
        EzberPanel.SureAyarla(sure.No, sure.TurkceAd, sure.AyetSayisi, _sonGorunenAyetNo);
        _ezberPanelAcik = EzberPanel.IsVisible = true;
        await PaneliKapat(AyarOverlay, AyarPanel, AyarScrim);
    }
}

/*
 * Handles a verse's play button and defines the row models the reader list binds to. A tap takes
 * the AyetSatiri from the button's binding context, awaits the one-time notification permission
 * request, then asks the player to recite that surah and verse. Each AyetSatiri holds its verse
 * text plus display state, and raises PropertyChanged for every visible change, including computed
 * icons and visibility flags. Visibility is set from a GorunumTercihi through TercihUygula or
 * EzberGizliAyarla.
 */
public partial class KuranOkuyucuSayfasi
{
    private async void AyetOynat_Clicked(object? sender, EventArgs e)
    {
        // Returns early when the sender is not a Button or its binding context is not a verse row.
        if ((sender as Button)?.BindingContext is not AyetSatiri satir) return;
        try
        {
            await OynatmaBildirimIzni.BirKezIsteAsync();
            await _oynatici.AyetCalAsync(satir.SureNo, satir.AyetNo);
        }
        catch (Exception)
        {
        }
    }
}

/// <summary>Kur'an sekmesindeki ayet arama sonucu satırı.</summary>
public sealed record AyetAramaSatiri(string Baslik, string Snippet, int SureNo, int AyetNo);

/// <summary>Okuyucu listesindeki tek ayet satırı — görünürlük/boyut tercihlerini taşır.</summary>
public sealed class AyetSatiri : INotifyPropertyChanged
{
    /// <summary>
    /// The three visibility-related flags start false, so a new row shows no Arabic, meal or
    /// transliteration until TercihUygula or EzberGizliAyarla runs.
    /// </summary>
    private bool _arapcaGorunur, _mealGorunur, _okunusTercihi;
    private double _arapcaBoyut, _mealBoyut;
    private double _arapcaSatir, _mealSatir;
    private bool _caliyor, _yerImi, _ezberGizli;

    public AyetSatiri(AyetGorunumu g, double arapcaBoyut, double mealBoyut,
        double arapcaSatir, double mealSatir)
    {
        SureNo = g.SureNo; AyetNo = g.AyetNo;
        Arapca = g.Arapca; Okunus = g.Okunus; Meal = g.Meal;
        // Fields are written directly so that no change notifications fire during construction.
        _arapcaBoyut = arapcaBoyut; _mealBoyut = mealBoyut;
        _arapcaSatir = arapcaSatir; _mealSatir = mealSatir;
    }

    public int SureNo { get; }
    public int AyetNo { get; }

    public string? SureBasligi { get; private set; }
    public bool SureBasligiVar => !string.IsNullOrEmpty(SureBasligi);

    public void SureBasligiAta(string baslik) => SureBasligi = baslik;

    public string Arapca { get; }
    public string Okunus { get; }

    public bool YerImi
    {
        get => _yerImi;
        // The icon is computed from the same field and has no setter, so its change must be raised
        // here alongside YerImi.
        set { if (_yerImi != value) { _yerImi = value;
              Bildir(nameof(YerImi)); Bildir(nameof(YerImiSimge)); } }
    }
    public string YerImiSimge => _yerImi ? "★" : "☆";

    public bool Caliyor
    {
        get => _caliyor;
        // The play icon is raised together with Caliyor for the same reason.
        set { if (_caliyor != value) { _caliyor = value;
              Bildir(nameof(Caliyor)); Bildir(nameof(OynatSimge)); } }
    }
    public string OynatSimge => _caliyor ? "⏸" : "▶";

    public string Meal { get; }
    public bool OkunusVar => !string.IsNullOrWhiteSpace(Okunus);

    public bool ArapcaGorunur
    {
        get => _arapcaGorunur;
        private set => AtaBool(ref _arapcaGorunur, value, nameof(ArapcaGorunur));
    }
    public bool MealGorunur
    {
        get => _mealGorunur;
        private set => AtaBool(ref _mealGorunur, value, nameof(MealGorunur));
    }
    /// <summary>Okunuş tercihi açık ama bu ayetin okunuşu yoksa
    /// "Okunuş yakında" gösterilir.</summary>
    public bool OkunusGorunur => _okunusTercihi && OkunusVar;
    public bool OkunusYakindaGorunur => _okunusTercihi && !OkunusVar;

    public double ArapcaBoyut
    {
        get => _arapcaBoyut;
        set => AtaDouble(ref _arapcaBoyut, value, nameof(ArapcaBoyut));
    }
    public double MealBoyut
    {
        get => _mealBoyut;
        set => AtaDouble(ref _mealBoyut, value, nameof(MealBoyut));
    }

    public double ArapcaSatir
    {
        get => _arapcaSatir;
        set => AtaDouble(ref _arapcaSatir, value, nameof(ArapcaSatir));
    }

    public double MealSatir
    {
        get => _mealSatir;
        set => AtaDouble(ref _mealSatir, value, nameof(MealSatir));
    }

    /// <summary>Ezber gizliyken Arapça gizlenir — ama okunuş ve meal kapalıysa
    /// satır boş kalmasın diye Arapça görünür kalır.</summary>
    public void EzberGizliAyarla(bool gizli, GorunumTercihi tercih)
    {
        // The flag is stored before TercihUygula runs, because TercihUygula reads it.
        _ezberGizli = gizli;
        TercihUygula(tercih);
    }

    public void TercihUygula(GorunumTercihi tercih)
    {
        // && binds tighter than ||. With Arabic on, memorise hidden and meal on, this gives false.
        // With transliteration and meal both off, it gives true, so the row is not left empty.
        ArapcaGorunur = tercih.Arapca && (!_ezberGizli || !tercih.Okunus && !tercih.Meal);
        MealGorunur = tercih.Meal;
        // Both transliteration flags depend on this value, so they are notified only when the
        // preference actually changes.
        if (_okunusTercihi != tercih.Okunus)
        {
            _okunusTercihi = tercih.Okunus;
            Bildir(nameof(OkunusGorunur));
            Bildir(nameof(OkunusYakindaGorunur));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void AtaBool(ref bool alan, bool deger, string ad)
    {
        if (alan != deger) { alan = deger; Bildir(ad); }
    }

    private void AtaDouble(ref double alan, double deger, string ad)
    {
        // Changes of 0.01 or less are ignored. For example, 16.0 to 16.005 keeps 16.0 and raises
        // nothing.
        if (Math.Abs(alan - deger) > 0.01) { alan = deger; Bildir(ad); }
    }

    private void Bildir(string ad) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(ad));
}
