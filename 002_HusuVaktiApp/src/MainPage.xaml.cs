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
using HusuVakti.Core.Hadis;
using HusuVakti.Core.Kuran;
using HusuVakti.Core.Models;
using HusuVakti.Core.Musiki;
using HusuVakti.Core.Namaz;
using HusuVakti.Core.Vakitler;
using System.Net.Http;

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
    private (int Cuz, int Ayet)? _gununAyeti;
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
        IReadOnlyList<VakitDurumSatiri> satirlar)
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
            var yaniksi = vakit == FarzVakti.Yatsi && namazGunu < bugun;
            var durum = yaniksi ? null : NamazDurumu(tur);
            var gosterilebilir = yaniksi ||
                durum is VakitDurumu.Vakit or VakitDurumu.Vakit_Tuketildi;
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
