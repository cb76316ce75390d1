/*
 * Loads the verse count of each surah, builds a download plan for the chosen scope, and shows the
 * verse count, approximate size, free space and a low-space warning. It then runs the download
 * with live progress. OnAppearing fills the controls and computes the first plan, and
 * Kapsam_Changed recomputes it. Baslat_Clicked checks the connection, runs ToplamIndirmeYurutucu
 * with a token that Duraklat_Clicked and OnDisappearing cancel, and recomputes the plan afterwards
 * so that cached verses drop out and a later start covers only what is left. The _yukleniyor flag
 * silences handlers during setup, and _calisiyor blocks a second start and scope changes.
 */
using HusuVakti.App.Services;
using HusuVakti.Core.Kuran;

namespace HusuVakti.App.Pages;

public partial class SesIndirmeSayfasi : ContentPage
{
    private const string AnahtarYalnizWifi = "ses.indir.yalnizWifi";
    /// <summary>
    /// Every verse is costed at this size, so 500 remaining verses total 50,000,000 bytes, which
    /// BoyutMetni shows as 47 MB.
    /// </summary>
    private const long TahminiAyetBayti = 100_000;
    private readonly KuranSaglayiciFabrikasi _kuranFabrika;
    private readonly HusuVakti.Core.Abstractions.ISesKiraatSaglayici _kiraat;
    private readonly SesOnbellek _onbellek;

    /// <summary>
    /// Maps surah number to verse count. It stays empty until loading succeeds, and
    /// PlaniHesaplaAsync returns without doing anything while it is empty.
    /// </summary>
    private Dictionary<int, int> _ayetSayilari = [];
    private IndirmePlaniSonucu? _plan;
    /// <summary>
    /// Non-null only while a download runs: it is created in Baslat_Clicked and disposed and
    /// cleared once the run ends.
    /// </summary>
    private CancellationTokenSource? _iptal;
    private bool _yukleniyor;
    private bool _calisiyor;

    public SesIndirmeSayfasi(KuranSaglayiciFabrikasi kuranFabrika,
        HusuVakti.Core.Abstractions.ISesKiraatSaglayici kiraat, SesOnbellek onbellek)
    {
        InitializeComponent();
        _kuranFabrika = kuranFabrika;
        _kiraat = kiraat;
        _onbellek = onbellek;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Setting the switch and the picker index below fires their handlers, and this flag makes
        // those handlers return early instead of writing the preference back or planning.
        _yukleniyor = true;
        WifiAnahtari.IsToggled = Preferences.Default.Get(AnahtarYalnizWifi, true);
        // The picker is filled only on the first appearance, so returning to the page keeps the
        // chosen scope.
        if (KapsamSecici.ItemsSource is null)
        {
            var liste = new List<string> { "Tüm Kur'an" };
            // Index 0 is the whole Quran and index n is the nth cüz, which Kapsam relies on.
            liste.AddRange(Enumerable.Range(1, CuzHesaplayici.CuzSayisi).Select(c => $"{c}. cüz"));
            KapsamSecici.ItemsSource = liste;
            KapsamSecici.SelectedIndex = 0;
        }
        _yukleniyor = false;
        BaglantiNotunuGuncelle();

        try
        {
            // Any failure here disables the start button, and no plan is ever built.
            var sureler = await (await _kuranFabrika.GetAsync()).SureleriGetirAsync();
            _ayetSayilari = sureler.ToDictionary(s => s.No, s => s.AyetSayisi);
            await PlaniHesaplaAsync();
        }
        catch (Exception)
        {
            OzetBaslik.Text = "Kur'an verisi okunamadı";
            BaslatButonu.IsEnabled = false;
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Cancels a running download through the same token that Duraklat_Clicked uses.
        _iptal?.Cancel();
    }

    /// <summary>
    /// An unknown surah counts as having zero verses.
    /// </summary>
    private int AyetSayisi(int sure)
        => _ayetSayilari.TryGetValue(sure, out var n) ? n : 0;

    /// <summary>
    /// The picker index is used directly as the cüz number, so index 3 selects cüz 3.
    /// </summary>
    private IndirmeKapsami Kapsam()
        => KapsamSecici.SelectedIndex > 0
            ? IndirmeKapsami.CuzKumesi([KapsamSecici.SelectedIndex])
            : IndirmeKapsami.TumKuran();

    private async Task PlaniHesaplaAsync()
    {
        if (_ayetSayilari.Count == 0)
        {
            return;
        }
        var kapsam = Kapsam();
        // Planning runs off the UI thread. A key counts as cached only if AnahtarCoz decodes it
        // and the cache holds that surah and verse.
        var plan = await Task.Run(() => IndirmePlani.Plan(kapsam, AyetSayisi,
            anahtar => IndirmePlani.AnahtarCoz(anahtar, out var s, out var a)
                && _onbellek.OnbellekteVarMi(s, a),
            _ => TahminiAyetBayti));
        _plan = plan;

        var kalan = plan.IndirilecekAnahtarlar.Count;
        // May be null, in which case the free-space text is left out.
        var bos = _onbellek.BosYerBayt();
        if (kalan == 0)
        {
            OzetBaslik.Text = "Hepsi cihazda";
            OzetAyrinti.Text = "Bu kapsamın sesleri zaten indirilmiş.";
        }
        else
        {
            OzetBaslik.Text = $"{kalan} âyet";
            OzetAyrinti.Text = "yaklaşık "
                + BoyutMetni(plan.ToplamBayt.GetValueOrDefault())
                + (bos is { } b ? $" · cihazda {BoyutMetni(b)} boş yer" : "");
        }
        var yeter = IndirmePlani.DiskYeterliMi(plan.ToplamBayt.GetValueOrDefault(), bos, 50L * 1024 * 1024);
        Uyari.IsVisible = !yeter;
        Uyari.Text = yeter ? "" : "Cihazda yeterli boş yer yok; daha küçük bir kapsam seç ya da yer aç.";
        // While a download runs, the button, bar and status are left alone so a recompute does not
        // reset them.
        if (!_calisiyor)
        {
            BaslatButonu.IsEnabled = kalan > 0 && yeter;
            BaslatButonu.Text = "İndir";
            Ilerleme.Progress = 0;
            Durum.Text = kalan > 0 ? "İndirmeye hazır." : "";
        }
    }

    private static string BoyutMetni(long bayt)
    {
        var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        // Below 1 GiB the size is shown in whole MiB with a floor of 1, so 300 KB shows as 1 MB.
        // Larger sizes get one decimal with a Turkish comma, so 1.5 GiB shows as 1,5 GB.
        return bayt < 1024L * 1024 * 1024
            ? Math.Max(1, bayt / (1024L * 1024)).ToString(tr) + " MB"
            : (bayt / (1024.0 * 1024 * 1024)).ToString("0.#", tr) + " GB";
    }

    private static BaglantiTuru Baglanti()
    {
        var conn = Connectivity.Current;
        // Local-only access counts as no internet, and Ethernet is reported as Wifi.
        if (conn.NetworkAccess is NetworkAccess.None or NetworkAccess.Local)
        {
            return BaglantiTuru.Yok;
        }
        var profiles = conn.ConnectionProfiles;
        return profiles.Contains(ConnectionProfile.WiFi) || profiles.Contains(ConnectionProfile.Ethernet)
            ? BaglantiTuru.Wifi
            : profiles.Contains(ConnectionProfile.Cellular)
                ? BaglantiTuru.Hucresel
                : BaglantiTuru.Bilinmiyor;
    }

    private void BaglantiNotunuGuncelle()
        => BaglantiNotu.Text = WifiAnahtari.IsToggled
            ? "Mobil veride indirme başlamaz."
            : "Mobil veride de indirilir; paket tüketebilir.";

    private async void Kapsam_Changed(object? sender, EventArgs e)
    {
        // Scope changes are ignored during setup and while a download runs.
        if (_yukleniyor || _calisiyor)
        {
            return;
        }
        await PlaniHesaplaAsync();
    }

    private void Wifi_Toggled(object? sender, ToggledEventArgs e)
    {
        if (_yukleniyor)
        {
            return;
        }
        // The preference is saved at once, but a running download keeps the value that was read
        // when it started.
        Preferences.Default.Set(AnahtarYalnizWifi, e.Value);
        BaglantiNotunuGuncelle();
    }

    private void Duraklat_Clicked(object? sender, EventArgs e)
        => _iptal?.Cancel();

    private async void Baslat_Clicked(object? sender, EventArgs e)
    {
        if (_calisiyor || _plan is null || _plan.IndirilecekAnahtarlar.Count == 0)
        {
            return;
        }
        var yalnizWifi = WifiAnahtari.IsToggled;
        // Baglanti is also passed to the runner as a delegate, so the connection can be checked
        // again during the run.
        if (!IndirmePlani.IzinVarMi(Baglanti(), yalnizWifi))
        {
            Durum.Text = yalnizWifi
                ? "Wi-Fi bağlantısı yok. Mobil veriyle indirmek için “Yalnız Wi-Fi”ı kapat."
                : "İnternet bağlantısı yok.";
            return;
        }

        _calisiyor = true;
        _iptal = new CancellationTokenSource();
        KapsamSecici.IsEnabled = false;
        BaslatButonu.IsEnabled = false;
        DuraklatButonu.IsEnabled = true;
        Durum.Text = "İndiriliyor…";

        var anahtarlar = _plan.IndirilecekAnahtarlar;
        var indirici = new SesAyetIndirici(_kiraat, _onbellek, AyetSayisi);
        // A Progress created on the UI thread posts its reports back to that thread. Failed verses
        // count toward the bar, so 90 done plus 10 failed out of 100 fills it completely.
        var gosterge = new Progress<IndirmeIlerlemesi>(rapor =>
        {
            Ilerleme.Progress = rapor.Toplam == 0 ? 0 : (double)(rapor.Tamamlanan + rapor.Hatali) / rapor.Toplam;
            Durum.Text = $"{rapor.Tamamlanan} / {rapor.Toplam} âyet indirildi"
                + (rapor.Hatali > 0 ? $" · {rapor.Hatali} hata" : "");
        });

        IndirmeSonucu sonuc;
        try
        {
            sonuc = await new ToplamIndirmeYurutucu(5).CalistirAsync(
                anahtarlar, indirici, Baglanti, yalnizWifi, gosterge, _iptal.Token);
        }
        catch (Exception)
        {
            // Any exception is reported as HataEsigi with every key remaining, which maps to
            // the last message below.
            sonuc = new IndirmeSonucu(IndirmeDurumu.HataEsigi, 0, 0, anahtarlar);
        }

        _calisiyor = false;
        _iptal.Dispose();
        _iptal = null;
        KapsamSecici.IsEnabled = true;
        DuraklatButonu.IsEnabled = false;
        var mesaj = sonuc.Durum switch
        {
            IndirmeDurumu.Tamam when sonuc.Hatali == 0 => "Tamamlandı. Sesler cihazda.",
            IndirmeDurumu.Tamam => $"Bitti; {sonuc.Hatali} âyet indirilemedi. Yeniden dene.",
            IndirmeDurumu.Iptal => "Duraklatıldı. Kaldığı yerden sürdürebilirsin.",
            IndirmeDurumu.BaglantiEngeli => yalnizWifi
                ? "Wi-Fi bağlantısı koptu; durdu. Bağlanınca sürdür."
                : "Bağlantı koptu; durdu. Bağlanınca sürdür.",
            _ => "Art arda hata: bağlantıyı kontrol edip yeniden dene."
        };
        // Now that _calisiyor is false, this call resets Durum and the button text, so the message
        // and "Devam et" must be set after it.
        await PlaniHesaplaAsync();
        Durum.Text = mesaj;
        if (sonuc.Durum != IndirmeDurumu.Tamam || sonuc.Hatali > 0)
        {
            BaslatButonu.Text = "Devam et";
        }
    }
}
