/*
 * Drives a counter page that runs either one free zikir counter or one step-by-step tesbihat
 * sequence, chosen from the "tesbihat" or "id" query value and loaded by Yukle. Every count,
 * whether from a tap, the auto-counter's Sayildi event, the volume-key bridge or a Windows key,
 * goes through Say. Say advances the active counter, saves it through ZikirServisi, records the
 * day, gives haptic and screen-reader feedback and calls Guncelle to redraw the labels and ring. A
 * reset keeps a snapshot for eight seconds so the same button can restore it. Prayer text or
 * linked verses load asynchronously into the text card, and a request counter discards results
 * that arrive late.
 */
using System.Diagnostics;
using HusuVakti.App.Controls;
using HusuVakti.App.Services;
using HusuVakti.Core.Kuran;
using HusuVakti.Core.Zikir;

namespace HusuVakti.App.Pages;

/// <summary>Zikirmatik: büyük halkalı sayaç; dokun, say, titret, otomatik say.</summary>
public partial class ZikirSayacSayfasi : ContentPage, IQueryAttributable
{
    /// <summary>
    /// Preference keys for the persisted settings. The tempo is stored in milliseconds and clamped
    /// to 300–5000 when read back.
    /// </summary>
    private const string AnahtarTitresim = "zikir.titresim";
    private const string AnahtarSes = "zikir.ses";
    private const string AnahtarSesTusu = "zikir.sesTusu";
    private const string AnahtarTempo = "zikir.tempoMs";
    /// <summary>
    /// Shared handle name for the pulse animation, so a new count can abort the running pulse
    /// before starting its own.
    /// </summary>
    private const string VurguAnimasyonu = "zikir-vurgu";

    private readonly ZikirServisi _servis;
    private readonly DuaServisiFabrikasi _duaFabrika;
    private readonly KuranSaglayiciFabrikasi _kuranFabrika;
    /// <summary>
    /// Caches verse text by (sura, verse), so returning to the same step does not query the Quran
    /// provider again.
    /// </summary>
    private readonly Dictionary<(int Sure, int Ayet), (string Arapca, string Okunus, string Meal, string Kaynak)> _ayetOnbellek = [];

    private readonly ZikirHalkasi _halka = new();
    private readonly TempoOgrenici _ogrenici = new();
    /// <summary>
    /// Starts with a 1000 ms interval. Counts from it reach the page only through its Sayildi
    /// event, which calls Say against the page's own _sayac or _sira.
    /// </summary>
    private readonly OtomatikSayac _otomatik = new(new ZikirSayaci(), 1000);
    /// <summary>
    /// Measures real time between dispatcher ticks, so Ilerle receives the actual elapsed span and
    /// not the nominal 100 ms.
    /// </summary>
    private readonly Stopwatch _otomatikSaat = new();
    private IDispatcherTimer? _zamanlayici;
    /// <summary>
    /// Cancels the pending eight-second expiry of the reset snapshot when a newer reset, a restore
    /// or a new count replaces it.
    /// </summary>
    private CancellationTokenSource? _geriDondurIptal;

    private Zikir? _zikir;
    private ZikirSayaci? _sayac;
    private Tesbihat? _tesbihat;
    private TesbihatSirasi? _sira;
    /// <summary>
    /// Snapshots taken by Sifirla so a reset can be undone. At most one is set at a time, and while
    /// one is set the reset button acts as "Geri döndür".
    /// </summary>
    private (int Sayim, int Tur, bool HedefteDur)? _zikirYedek;
    private (int Adim, int Sayim)? _tesbihatYedek;
    private string? _istekZikirId;
    private string? _istekTesbihatId;
    /// <summary>
    /// _hazir stays false during construction, so Toggled and ValueChanged events raised by setting
    /// the initial values are not written back to preferences. _bulunamadi means neither requested
    /// record was found.
    /// </summary>
    private bool _hazir, _gorunur, _bulunamadi;

    private bool _titresim = true, _ayarAcik, _oneriSusturuldu, _ses, _sesTusu;
    private string? _gosterilenMetin;
    private HazirAyet? _gosterilenAyet;
    /// <summary>
    /// KartAyetEnCok caps how many linked verses are drawn in the card. The heights are the text
    /// card's limits for plain text, linked verses, text with the note open, and the note card.
    /// KartDikeyPay is the card's vertical padding (11 + 11) taken off for the inner scroll view.
    /// </summary>
    private const int KartAyetEnCok = 10;
    private const double MetinKartEnCok = 170, BagliKartEnCok = 220, NotAcikKartEnCok = 140, NotKartEnCok = 96;
    private const double KartDikeyPay = 22;
    /// <summary>
    /// Switched to BagliKartEnCok while linked verses are shown and back to MetinKartEnCok for
    /// plain dua text.
    /// </summary>
    private double _metinKartEnCok = MetinKartEnCok;
    /// <summary>
    /// Incremented on every text load. An async load that finishes after a newer one started sees a
    /// different value and drops its result.
    /// </summary>
    private int _duaIstek;
    /// <summary>
    /// Static, so a broken embedded catalogue is logged once per process and not on every step.
    /// </summary>
    private static bool _katalogHatasiYazildi;
    private readonly Dictionary<int, (string Arapca, string Turkce, string Kaynak)> _duaOnbellek = [];
    private readonly Dictionary<string, (IReadOnlyList<AyetGorunumu> Ayetler, string Etiket)> _bagOnbellek = [];
    /// <summary>
    /// Each counted zikir id with the day returned by GunuEkle, newest last, capped at 200 entries.
    /// It is cleared on load and on reset.
    /// </summary>
    private readonly LinkedList<(string ZikirId, DateOnly Gun)> _gunYigini = new();

    public ZikirSayacSayfasi(ZikirServisi servis, DuaServisiFabrikasi duaFabrika,
        KuranSaglayiciFabrikasi kuranFabrika)
    {
        InitializeComponent();
        _servis = servis;
        _duaFabrika = duaFabrika;
        _kuranFabrika = kuranFabrika;
        HalkaCizim.Drawable = _halka;
        // The page stops auto-counting itself when Say sees the target reached, so the
        // auto-counter's own stop-at-target is turned off.
        _otomatik.HedefteOtomatikDur = false;
        // Auto ticks are non-manual counts, so they skip tempo learning. When counting is blocked
        // they stop the auto-counter.
        _otomatik.Sayildi += (_, _) => Say(elle: false);
        _otomatik.DurumDegisti += (_, _) => OtomatikDurumDegisti();
        // Routes the Shell back button through GeriGitAsync, so an open settings panel closes
        // first and progress is saved before leaving.
        Shell.SetBackButtonBehavior(this, new BackButtonBehavior { Command = new Command(async () => await GeriGitAsync()) });
        Kok.SizeChanged += (_, _) => DuzeniUyarla();

        _titresim = Preferences.Default.Get(AnahtarTitresim, true);
        _ses = Preferences.Default.Get(AnahtarSes, false);
        _sesTusu = Preferences.Default.Get(AnahtarSesTusu, false);
        // A stored value outside the slider's range is pulled in, so 200 becomes 300 and 9000
        // becomes 5000.
        var tempo = Math.Clamp(Preferences.Default.Get(AnahtarTempo, 1000), OtomatikSayac.AralikEnAzMs, OtomatikSayac.AralikEnCokMs);
        TempoKaydirici.Value = tempo;
        _otomatik.AralikMs = tempo;
        TempoEtiketi.Text = TempoMetni(tempo);

        // The sound and volume-key rows are shown only on Android, and the keyboard hint only on
        // Windows.
        var android = DeviceInfo.Platform == DevicePlatform.Android;
        SesSatiri.IsVisible = android;
        SesTusuSatiri.IsVisible = android;
        KlavyeIpucu.IsVisible = DeviceInfo.Platform == DevicePlatform.WinUI;

        // Setting IsToggled raises the Toggled handlers, which return early because _hazir is
        // still false.
        TitresimAnahtari.IsToggled = _titresim;
        SesAnahtari.IsToggled = _ses;
        SesTusuAnahtari.IsToggled = _sesTusu;
        _hazir = true;
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // A missing key or a null value yields null. Both ids are reassigned on every navigation,
        // so an id from an earlier visit cannot linger.
        _istekZikirId = query.TryGetValue("id", out var gelen) ? gelen?.ToString() : null;
        _istekTesbihatId = query.TryGetValue("tesbihat", out var tesbihatGelen) ? tesbihatGelen?.ToString() : null;
        Yukle();
    }

    private void Yukle()
    {
        // Everything from the previous record is cleared first, including day entries, reset
        // snapshots and a running auto-counter, so nothing carries over to the new record.
        _zikir = null;
        _sayac = null;
        _tesbihat = null;
        _sira = null;
        _bulunamadi = false;
        _gunYigini.Clear();
        YedekleriTemizle();
        _otomatik.Durdur();

        // A valid tesbihat id wins when both ids are present. Opening a tesbihat remembers it as
        // the last one, and opening a single zikir removes that entry.
        if (ZikirYolu.KimlikGecerli(_istekTesbihatId))
        {
            _tesbihat = _servis.TesbihatBul(_istekTesbihatId!);
            if (_tesbihat is not null)
            {
                _sira = _servis.TesbihatSirasiAl(_tesbihat);
                Preferences.Default.Set(ZikirGiris.AnahtarSonTesbihat, _tesbihat.Id);
            }
        }
        else if (ZikirYolu.KimlikGecerli(_istekZikirId))
        {
            _zikir = _servis.ZikirBul(_istekZikirId!);
            if (_zikir is not null)
            {
                _sayac = _servis.SayacAl(_zikir);
                _servis.AktifZikirId = _zikir.Id;
                Preferences.Default.Remove(ZikirGiris.AnahtarSonTesbihat);
            }
        }
        // An invalid id or a failed lookup leaves an empty counter. OnAppearing then shows an
        // alert and navigates back.
        _bulunamadi = _zikir is null && _tesbihat is null;
        Guncelle();
        // Fire-and-forget: the text card fills in later, and _duaIstek keeps an older load from
        // overwriting it.
        _ = DuaMetniniGosterAsync();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _gorunur = true;
        // KeepScreenOn can throw where it is unsupported. The failure is ignored so counting still
        // works.
        try { DeviceDisplay.Current.KeepScreenOn = true; } catch { }
        SesTusuKopru.TusaBasildi += SesTusunaBasildi;
        // The volume-key bridge is enabled only now, because it requires _gorunur to be true.
        SesTusuGuncelle();
        WinTusBagla();
        if (_bulunamadi) _ = KayitYokGeriAsync();
    }

    protected override void OnDisappearing()
    {
        _gorunur = false;
        // Stops auto-counting so timer ticks do not keep counting while the page is hidden.
        _otomatik.Durdur();
        try { DeviceDisplay.Current.KeepScreenOn = false; } catch { }
        SesTusuKopru.TusaBasildi -= SesTusunaBasildi;
        SesTusuKopru.Etkin = false;
        WinTusCoz();
        // Flushes pending counter saves before the page goes away.
        _servis.HemenKaydet();
        base.OnDisappearing();
    }

    /// <summary>Açılışta ya da zikir sayfası açıkken dışarıda silindiyse.</summary>
    private async Task KayitYokGeriAsync()
    {
        // Cleared before the alert is awaited, so another OnAppearing during the alert does not
        // queue a second one.
        _bulunamadi = false;
        await DisplayAlertAsync("Zikirmatik", "Bu zikir ya da tesbihat artık yok. Listeye dönülüyor.", "Tamam");
        await GeriGitAsync();
    }

    private void Dokunma_Tapped(object? sender, TappedEventArgs e) => Say(elle: true);

    private void Say(bool elle)
    {
        // While settings are open or the record is gone, counts are ignored. An auto tick also
        // stops the auto-counter so it does not keep firing into a blocked page.
        if (_ayarAcik || _bulunamadi) { if (!elle) _otomatik.Durdur(); return; }
        // Any new count drops a pending reset snapshot, so the reset button no longer offers a
        // restore once counting has resumed.
        YedekleriTemizle();
        bool hedefte = false, sonAdim = false, sonTamam = false;

        if (_sira is not null && _tesbihat is not null)
        {
            // Artti is false when the sequence refuses to advance. Auto-counting is then stopped
            // and nothing is saved or announced.
            var sonuc = _sira.Arttir();
            if (!sonuc.Artti) { _otomatik.Durdur(); return; }
            // The day is credited to the current step's zikir, not to the tesbihat.
            GunKaydet(sonuc.SayilanZikirId);
            _servis.TesbihatIlerlemeKaydet(_tesbihat.Id, _sira);
            // A finished step counts as reaching a target for vibration and announcement.
            // Auto-counting stops only when the whole tesbihat is complete, so it carries on into
            // the next step.
            sonAdim = sonuc.AdimBitti; sonTamam = sonuc.Tamamlandi; hedefte = sonuc.AdimBitti;
            if (sonuc.Tamamlandi) _otomatik.Durdur();
        }
        else if (_sayac is not null && _zikir is not null)
        {
            var sonuc = _sayac.Arttir();
            if (!sonuc.Artti) { _otomatik.Durdur(); return; }
            GunKaydet(_zikir.Id);
            _servis.SayacKaydet(_zikir.Id, _sayac);
            hedefte = sonuc.HedefeUlasildi;
            if (sonuc.HedefeUlasildi) _otomatik.Durdur();
        }
        else return;

        // Only manual counts feed the tempo learner; auto ticks would teach it the auto interval.
        if (elle) TempoOgren();
        Geribildirim(hedefte, sonTamam);
        Guncelle();
        if (sonAdim || sonTamam || hedefte) HedefDuyur(sonTamam);
        // A finished step that is not the last one moves to a different zikir, so its text is
        // reloaded.
        if (sonAdim && !sonTamam) _ = DuaMetniniGosterAsync();
        VurguAnimasyonuBaslat();
    }

    private void GunKaydet(string zikirId)
    {
        var gun = _servis.GunuEkle(zikirId);
        _gunYigini.AddLast((zikirId, gun));
        // With the cap at 200, the 201st count drops the oldest entry.
        if (_gunYigini.Count > 200) _gunYigini.RemoveFirst();
    }

    private void GeriAl_Clicked(object? sender, EventArgs e) => GeriAl();

    /// <summary>Son sayımı geri alır: sayaç ya da tesbihat sırası bir geri, günün kaydı bir eksik.</summary>
    private void GeriAl()
    {
        if (_ayarAcik || _bulunamadi) return;
        var adimDegisti = false;
        if (_sira is not null && _tesbihat is not null)
        {
            var adim = _sira.AdimIndex;
            if (_sira.GeriAl() is null) return;
            adimDegisti = adim != _sira.AdimIndex;
            _servis.TesbihatIlerlemeKaydet(_tesbihat.Id, _sira);
        }
        else if (_sayac is not null && _zikir is not null)
        {
            if (!_sayac.GeriAl()) return;
            _servis.SayacKaydet(_zikir.Id, _sayac);
        }
        else return;

        // The undone count is taken off the day it was credited to, even after midnight.
        if (_gunYigini.Last is { } son)
        {
            _gunYigini.RemoveLast();
            _servis.GundenDus(son.Value.ZikirId, son.Value.Gun);
        }
        Guncelle();
        if (adimDegisti) _ = DuaMetniniGosterAsync();
    }

    private void Sifirla_Clicked(object? sender, EventArgs e)
    {
        if (_ayarAcik) return;
        // A press while a snapshot exists restores it instead of resetting again. A quick double
        // press therefore cannot overwrite the snapshot with zeros.
        if (_zikirYedek is not null || _tesbihatYedek is not null) { GeriDondur(); return; }
        _otomatik.Durdur();

        // Üzerine yazılmadan önce geri dönüş anlık görüntüsünü sakla
        if (_sira is not null && _tesbihat is not null)
        {
            // For a completed sequence the stored count is the step's target, matching what
            // Guncelle shows for a finished sequence.
            _tesbihatYedek = (_sira.AdimIndex, _sira.Tamamlandi ? _sira.Adimlar[_sira.AdimIndex].Hedef : _sira.Sayim);
            _sira.Sifirla();
            _servis.TesbihatIlerlemeKaydet(_tesbihat.Id, _sira);
        }
        else if (_sayac is not null && _zikir is not null)
        {
            _zikirYedek = (_sayac.Sayim, _sayac.Tur, _sayac.HedefteDur);
            _sayac.Sifirla();
            _servis.SayacKaydet(_zikir.Id, _sayac);
        }
        else return;

        // The recorded day entries no longer match the zeroed counter.
        _gunYigini.Clear();
        SifirlaDugme.Text = "Geri döndür";
        Guncelle();
        _ = DuaMetniniGosterAsync();
        // Cancels the previous expiry timer before starting a fresh eight-second one for this
        // snapshot.
        _geriDondurIptal?.Cancel();
        _geriDondurIptal = new CancellationTokenSource();
        _ = YedegiZamanlaAsync(_geriDondurIptal.Token);
    }

    /// <summary>Yedek sonsuza kadar asılı kalmasın; süre dolunca temizlenir.</summary>
    private async Task YedegiZamanlaAsync(CancellationToken iptal)
    {
        try
        {
            // Cancellation makes Task.Delay throw TaskCanceledException, which is swallowed. The
            // check inside the main-thread callback covers a cancel that arrives after the delay
            // ended but before the callback runs.
            await Task.Delay(TimeSpan.FromSeconds(8), iptal);
            MainThread.BeginInvokeOnMainThread(() => { if (!iptal.IsCancellationRequested) YedekleriTemizle(); });
        }
        catch (TaskCanceledException) { }
    }

    private void GeriDondur()
    {
        if (_tesbihatYedek is { } tesbihat && _tesbihat is not null)
        {
            // The sequence is rebuilt from the snapshot's step and count instead of changing the
            // reset one, and then saved.
            _sira = new TesbihatSirasi(_tesbihat.Adimlar, tesbihat.Adim, tesbihat.Sayim);
            _servis.TesbihatIlerlemeKaydet(_tesbihat.Id, _sira);
        }
        else if (_zikirYedek is { } yedek && _zikir is not null)
        {
            // Rebuilt with the zikir's current target, plus the snapshot's stop-at-target flag,
            // count and round.
            _sayac = new ZikirSayaci(_zikir.Hedef, yedek.HedefteDur, yedek.Sayim, yedek.Tur);
            _servis.SayacKaydet(_zikir.Id, _sayac);
        }
        YedekleriTemizle();
        Guncelle();
        _ = DuaMetniniGosterAsync();
    }

    private void YedekleriTemizle()
    {
        _geriDondurIptal?.Cancel();
        _zikirYedek = null;
        _tesbihatYedek = null;
        if (SifirlaDugme is not null) SifirlaDugme.Text = "Sıfırla";
    }

    /// <summary>
    /// Formats with the Turkish culture, so 1500 ms reads "1,5 sn aralık" with a comma separator.
    /// </summary>
    private static string TempoMetni(int ms) =>
        (ms / 1000.0).ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) + " sn aralık";

    /// <summary>El sayımını süreyle birlikte öğrenir; tutarlı ritimde otomatiğe geçmeyi önerir.</summary>
    private void TempoOgren()
    {
        // Records the tap with the service clock, so the learner measures intervals between manual
        // counts.
        _ogrenici.Dokunus(_servis.Saat);
        // No suggestion appears after the user dismissed one, or while auto-counting is running.
        if (_oneriSusturuldu || _otomatik.Durum == OtomatikSayacDurumu.Calisiyor) return;

        var tempo = _ogrenici.OneriMs();
        // Null means the learner has no steady rhythm yet.
        if (tempo is null) return;

        OneriMetni.Text = $"Tempon ~{(tempo.Value / 1000.0).ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"))} sn — otomatiğe geç?";
        // The suggested interval is passed to OneriKabul_Clicked through ClassId as an
        // invariant-culture integer string.
        OneriKutu.ClassId = tempo.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        OneriKutu.IsVisible = true;
    }

    private void OneriKabul_Clicked(object? sender, EventArgs e)
    {
        // NumberStyles.None rejects signs and separators, and a failed parse leaves the slider
        // unchanged. Setting the slider raises Tempo_ValueChanged, which rounds, applies and saves
        // the interval.
        if (int.TryParse(OneriKutu.ClassId, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var tempo))
            TempoKaydirici.Value = Math.Clamp(tempo, OtomatikSayac.AralikEnAzMs, OtomatikSayac.AralikEnCokMs);
        OneriKutu.IsVisible = false;
        OtomatikPanel.IsVisible = true;
        _ogrenici.Sifirla();
        // Starts only from the stopped state, so a paused or running auto-counter is left as it
        // is.
        if (_otomatik.Durum == OtomatikSayacDurumu.Durdu) _otomatik.Baslat();
    }

    private void OneriKapat_Clicked(object? sender, EventArgs e)
    {
        OneriKutu.IsVisible = false;
        _oneriSusturuldu = true;
        _ogrenici.Sifirla();
    }

    private void Otomatik_Clicked(object? sender, EventArgs e)
    {
        OtomatikPanel.IsVisible = !OtomatikPanel.IsVisible;
        OneriKutu.IsVisible = false;
    }

    private void OtomatikBaslat_Clicked(object? sender, EventArgs e)
    {
        // The one button cycles through start, pause and resume according to the current state.
        switch (_otomatik.Durum)
        {
            case OtomatikSayacDurumu.Durdu: _otomatik.Baslat(); break;
            case OtomatikSayacDurumu.Calisiyor: _otomatik.Duraklat(); break;
            case OtomatikSayacDurumu.Duraklatildi: _otomatik.Devam(); break;
        }
    }

    private void Tempo_ValueChanged(object? sender, ValueChangedEventArgs e)
    {
        if (!_hazir) return;
        // Rounds to 100 ms steps with Math.Round's default to-even rule: 1234 gives 1200, 1250
        // gives 1200 and 1350 gives 1400.
        var ms = (int)(Math.Round(e.NewValue / 100.0) * 100.0);
        ms = Math.Clamp(ms, OtomatikSayac.AralikEnAzMs, OtomatikSayac.AralikEnCokMs);
        _otomatik.AralikMs = ms;
        TempoEtiketi.Text = TempoMetni(ms);
        Preferences.Default.Set(AnahtarTempo, ms);
    }

    /// <summary>
    /// Always runs on the main thread, because it touches controls and the dispatcher timer.
    /// </summary>
    private void OtomatikDurumDegisti() => MainThread.BeginInvokeOnMainThread(() =>
    {
        OtomatikBaslatDugme.Text = _otomatik.Durum switch
        {
            OtomatikSayacDurumu.Calisiyor => "Duraklat",
            OtomatikSayacDurumu.Duraklatildi => "Devam",
            _ => "Başlat"
        };
        if (_otomatik.Durum == OtomatikSayacDurumu.Calisiyor)
        {
            OneriKutu.IsVisible = false;
            // Restarted so the first tick measures time since starting and not time since an
            // earlier pause.
            _otomatikSaat.Restart();
            // The timer is created once and reused. Removing the handler before adding it keeps
            // exactly one Tick handler across repeated starts.
            _zamanlayici ??= Dispatcher.CreateTimer();
            _zamanlayici.Interval = TimeSpan.FromMilliseconds(100);
            _zamanlayici.Tick -= ZamanlayiciTik;
            _zamanlayici.Tick += ZamanlayiciTik;
            _zamanlayici.Start();
        }
        else
        {
            _zamanlayici?.Stop();
            _otomatikSaat.Reset();
        }
        Guncelle();
    });

    private void ZamanlayiciTik(object? sender, EventArgs e)
    {
        // Hands the measured span to the auto-counter and restarts the stopwatch. A tick delayed
        // to 250 ms advances it by 250 ms, not 100.
        var gecen = _otomatikSaat.Elapsed;
        _otomatikSaat.Restart();
        _otomatik.Ilerle(gecen);
    }

    private void Guncelle()
    {
        if (_sira is not null && _tesbihat is not null)
        {
            var adim = _sira.MevcutAdim;
            var adimZikir = _servis.ZikirBul(adim.ZikirId);
            AdEtiketi.Text = _tesbihat.Ad;
            AltBaslik.Text = $"Adım {_sira.AdimIndex + 1}/{_sira.ToplamAdim} · {adimZikir?.Ad ?? "Zikir"}";
            // A completed sequence shows the step's target, so a finished 33-count step reads 33
            // whatever Sayim holds.
            var goruntu = _sira.Tamamlandi ? adim.Hedef : _sira.Sayim;
            SayimGoster(goruntu, adim.Hedef);
            HedefEtiketi.Text = $"/ {adim.Hedef}";
            IstatistikTurAd.Text = "ADIM";
            IstatistikTurDeger.Text = $"{_sira.AdimIndex + 1}/{_sira.ToplamAdim}";
            IstatistikKalanDeger.Text = _sira.KalanSayim.ToString();
            IstatistikBugunDeger.Text = _servis.BugunToplam().ToString();
            DurumEtiketi.Text = _sira.Tamamlandi ? "Tesbihat tamamlandı" : OtomatikDurumMetni();
            GeriAlDugme.IsEnabled = _sira.GeriAlinabilir;
        }
        else if (_sayac is not null && _zikir is not null)
        {
            AdEtiketi.Text = _zikir.Ad;
            AltBaslik.Text = _zikir.Hedef is { } hedef ? $"Hedef {hedef}" : "Sınırsız";
            SayimGoster(_sayac.Sayim, _sayac.Hedef);
            HedefEtiketi.Text = _sayac.Hedef is { } sayacHedef ? $"/ {sayacHedef}" : "sınırsız";
            IstatistikTurAd.Text = "TUR";
            IstatistikTurDeger.Text = _sayac.Tur.ToString();
            // Remaining never goes below zero: a count of 40 on a target of 33 shows 0. A counter
            // with no target shows a dash.
            IstatistikKalanDeger.Text = _sayac.Hedef is { } kalanHedef ? Math.Max(0, kalanHedef - _sayac.Sayim).ToString() : "—";
            IstatistikBugunDeger.Text = _servis.Bugun(_zikir.Id).ToString();
            // "Hedefe ulaşıldı" appears only when the counter is set to stop at the target and the
            // count has reached it.
            var hedefte = _sayac.HedefteDur && _sayac.Hedef is { } h && _sayac.Sayim >= h;
            DurumEtiketi.Text = hedefte ? "Hedefe ulaşıldı" : OtomatikDurumMetni();
            GeriAlDugme.IsEnabled = _sayac.GeriAlinabilir;
        }
        else
        {
            AdEtiketi.Text = "Zikirmatik";
            AltBaslik.Text = "";
            SayimGoster(0, null);
            HedefEtiketi.Text = "";
            DurumEtiketi.Text = "";
            GeriAlDugme.IsEnabled = false;
        }
        // The tap hint shows only for a loaded counter at zero with no status text. It hides once
        // counting starts or an auto or target message appears.
        SayimIpucu.IsVisible = (_sayac is not null || _sira is not null) && _halka.Sayim == 0 && string.IsNullOrEmpty(DurumEtiketi.Text);
        HalkaCizim.Invalidate();
        // Gives screen readers the count with a word in front instead of a bare number.
        SemanticProperties.SetDescription(SayimEtiketi, "Sayım " + SayimEtiketi.Text);
    }

    private string OtomatikDurumMetni() => _otomatik.Durum switch
    {
        OtomatikSayacDurumu.Calisiyor => $"Otomatik · {TempoMetni(_otomatik.AralikMs)}",
        OtomatikSayacDurumu.Duraklatildi => "Otomatik duraklatıldı",
        _ => ""
    };

    private void SayimGoster(int sayim, int? hedef)
    {
        SayimEtiketi.Text = sayim.ToString();
        // The ring reads its count and target when HalkaCizim is invalidated at the end of
        // Guncelle.
        _halka.Sayim = sayim;
        _halka.Hedef = hedef;
        SayiBoyutuAyarla();
    }

    /// <summary>Halkanın iç çapına ve basamak sayısına göre.</summary>
    private void SayiBoyutuAyarla()
    {
        var kucuk = Math.Min(HalkaKutu.Width, HalkaKutu.Height);
        // Before the first layout the size is not yet known, so the font is left alone.
        if (kucuk <= 0 || double.IsNaN(kucuk)) return;
        var basamak = Math.Max(1, SayimEtiketi.Text?.Length ?? 1);
        // For a 300-unit box, 3 digits give min(90, 105) = 90 and 5 digits give min(90, 63) = 63.
        // The result is then clamped to 40–140.
        SayimEtiketi.FontSize = Math.Clamp(Math.Min(kucuk * 0.30, kucuk * 1.05 / basamak), 40, 140);
    }

    private void HalkaKutu_SizeChanged(object? sender, EventArgs e) => SayiBoyutuAyarla();

    /// <summary>Geniş pencerede zikir tam ortada kalsın diye merkez sütun 560 birimle sınırlanıyor.</summary>
    private void DuzeniUyarla()
    {
        // A 1000-wide root gives (1000 − 560) / 2 = 220 on each side. Windows narrower than 600
        // keep the 20-unit minimum.
        var yan = Math.Max(20, (Kok.Width - 560) / 2);
        Icerik.Padding = new Thickness(yan, 8, yan, 16);
    }

    // — vurgu —
    private void VurguAnimasyonuBaslat()
    {
        // Skipped entirely when animations are turned off.
        if (!NabizYardimcisi.AnimasyonlarAcik()) return;
        this.AbortAnimation(VurguAnimasyonu);
        // Runs from 1 down to 0 over 180 ms in 16 ms steps, fading the ring highlight and a 5%
        // enlargement of the number. Aborting first restarts the pulse on fast taps.
        new Animation(v => { _halka.Vurgu = (float)v; SayimEtiketi.Scale = 1 + 0.05 * v; HalkaCizim.Invalidate(); },
            1, 0, Easing.CubicOut).Commit(this, VurguAnimasyonu, 16, 180);
    }

    // — dua —
    private async Task DuaMetniniGosterAsync()
    {
        // This call's number. After each await, the code returns if a newer call has started.
        var request = ++_duaIstek;
        // In a tesbihat the text and the note belong to the current step's zikir.
        Zikir? metinZikri = _tesbihat is not null && _sira is not null ? _servis.ZikirBul(_sira.MevcutAdim.ZikirId) : _zikir;
        NotGuncelle(metinZikri?.KisiselNot);
        // A Quran link takes priority over dua text for the same zikir.
        if (metinZikri?.KuranBagi is { } bag)
        {
            await BagliAyetleriGosterAsync(bag, request);
            return;
        }
        AyetBloklari.Children.Clear();
        AyetBloklari.IsVisible = false;
        _metinKartEnCok = MetinKartEnCok;
        KartYukseklikleriniAyarla();
        var duaId = metinZikri?.DuaId;
        var ayet = HazirAyetBul(metinZikri);
        if (duaId is null) { _gosterilenMetin = null; _gosterilenAyet = null; MetinKart.IsVisible = false; OkuyucudaAcDugme.IsVisible = false; return; }
        // The key names a verse when a catalogue verse matches, otherwise the dua. If that key is
        // already shown, nothing is reloaded.
        var anahtar = ayet is null ? "d:" + duaId : "a:" + ayet.Sure + ":" + ayet.Ayet;
        if (_gosterilenMetin == anahtar) return;
        try
        {
            if (!_duaOnbellek.TryGetValue(duaId.Value, out var metin))
            {
                var hadis = await (await _duaFabrika.GetAsync()).GetirAsync(duaId.Value);
                if (request != _duaIstek) return;
                // An unknown dua id hides the card and the reader button.
                if (hadis is null) { _gosterilenMetin = null; _gosterilenAyet = null; MetinKart.IsVisible = false; OkuyucudaAcDugme.IsVisible = false; return; }
                metin = (hadis.Arapca, hadis.Turkce, hadis.Kaynak);
                _duaOnbellek[duaId.Value] = metin;
            }
            if (ayet is not null)
            {
                (string Arapca, string Okunus, string Meal, string Kaynak)? kuran;
                // A failed verse fetch is logged and treated like a missing verse, so the dua text
                // is shown instead.
                try { kuran = await AyetGetirAsync(ayet); }
                catch (Exception ex) { Gunluk.Hata("zikir", ex, "hazır zikir âyeti okunamadı"); kuran = null; }
                if (request != _duaIstek) return;
                if (kuran is { } v)
                {
                    _gosterilenMetin = anahtar;
                    _gosterilenAyet = ayet;
                    MetinArapca.Text = v.Arapca;
                    MetinArapca.IsVisible = true;
                    MetinOkunus.Text = v.Okunus ?? "";
                    MetinOkunus.IsVisible = !string.IsNullOrWhiteSpace(v.Okunus);
                    MetinTurkce.Text = v.Meal ?? "";
                    MetinTurkce.IsVisible = !string.IsNullOrWhiteSpace(v.Meal);
                    // The hadith source is appended to the verse reference only when it is
                    // present.
                    MetinKaynak.Text = string.IsNullOrWhiteSpace(metin.Kaynak) ? v.Kaynak : v.Kaynak + " · Hadis kaynağı: " + metin.Kaynak;
                    MetinKaynak.IsVisible = true;
                    MetinKart.IsVisible = true;
                    OkuyucudaAcDugme.IsVisible = true;
                    SemanticProperties.SetDescription(OkuyucudaAcDugme, $"{v.Kaynak}. âyeti Kur'an okuyucusunda aç");
                    return;
                }
                // The dua key is recorded instead of the verse key. A later call computes the
                // verse key again, sees a mismatch and retries the verse.
                anahtar = "d:" + duaId;
            }
            _gosterilenMetin = anahtar;
            _gosterilenAyet = null;
            OkuyucudaAcDugme.IsVisible = false;
            // Dua entries have no transliteration, so that label is hidden.
            MetinOkunus.IsVisible = false;
            MetinArapca.Text = metin.Arapca;
            MetinArapca.IsVisible = !string.IsNullOrWhiteSpace(metin.Arapca);
            MetinTurkce.Text = metin.Turkce;
            MetinTurkce.IsVisible = !string.IsNullOrWhiteSpace(metin.Turkce);
            MetinKaynak.Text = string.IsNullOrWhiteSpace(metin.Kaynak) ? "" : "Kaynak: " + metin.Kaynak;
            MetinKaynak.IsVisible = MetinKaynak.Text.Length > 0;
            MetinKart.IsVisible = true;
        }
        catch (Exception ex)
        {
            Gunluk.Hata("zikir", ex, "dua metni okunamadı");
            // Clears the card only if this is still the latest load, so a late failure cannot hide
            // newer content.
            if (request == _duaIstek) { _gosterilenMetin = null; _gosterilenAyet = null; MetinKart.IsVisible = false; OkuyucudaAcDugme.IsVisible = false; }
        }
    }

    private void NotGuncelle(string? note)
    {
        NotMetni.Text = note ?? "";
        NotDugme.IsVisible = !string.IsNullOrWhiteSpace(note);
        // The open or closed state is one global preference, shared by every zikir.
        var acik = Preferences.Default.Get("zikir.notAcik", false);
        NotKart.IsVisible = NotDugme.IsVisible && acik;
        NotDugme.Text = acik ? "Kişisel not ▴" : "Kişisel not ▾";
        SemanticProperties.SetDescription(NotDugme, acik ? "Kişisel notu gizle" : "Kişisel notu göster");
        KartYukseklikleriniAyarla();
    }

    private void KartIcerik_SizeChanged(object? sender, EventArgs e) => KartYukseklikleriniAyarla();

    /// <summary>Kısa metin kartı ekrana yayılıp zikri aşağı çekmesin; uzun metin kendi içinde kayar.</summary>
    private void KartYukseklikleriniAyarla()
    {
        // With the note open, the text card is held to at most 140. Linked verses then go from 220
        // to 140, and their scroll view gets 140 − 22 = 118.
        var metinKartSiniri = NotKart.IsVisible ? Math.Min(_metinKartEnCok, NotAcikKartEnCok) : _metinKartEnCok;
        MetinKart.MaximumHeightRequest = metinKartSiniri;
        IcerigeSigdir(MetinKaydirma, MetinIcerik, metinKartSiniri - KartDikeyPay);
        IcerigeSigdir(NotKaydirma, NotIcerik, NotKartEnCok - KartDikeyPay);
    }

    private static void IcerigeSigdir(ScrollView kaydirma, View icerik, double enCok)
    {
        // Measures only once the content has a width.
        if (icerik.Width <= 0) return; // Satırlar ancak genişlik belli olunca doğru ölçülür
        // Measuring at infinite height gives the content's natural height at the current width.
        var istenen = icerik.Measure(icerik.Width, double.PositiveInfinity).Height;
        // The scroll view takes the content's height up to the cap and scrolls beyond it. A zero
        // measurement keeps the previous height.
        if (istenen > 0) kaydirma.HeightRequest = Math.Min(istenen, enCok);
    }

    private void Not_Clicked(object? sender, EventArgs e)
    {
        // Flips the stored flag, then rebuilds the note card from the text it already holds.
        Preferences.Default.Set("zikir.notAcik", !Preferences.Default.Get("zikir.notAcik", false));
        NotGuncelle(NotMetni.Text);
    }

    private async Task BagliAyetleriGosterAsync(KuranBagi bag, int request)
    {
        // The key covers sura and verse range, so only a different range triggers a reload.
        var key = $"k:{bag.Sure}:{bag.IlkAyet}:{bag.SonAyet}";
        if (_gosterilenMetin == key) return;
        // The card stays hidden while loading, so old text is never shown under a new label.
        _gosterilenMetin = null; _gosterilenAyet = null; MetinKart.IsVisible = OkuyucudaAcDugme.IsVisible = false;
        AyetBloklari.Children.Clear();
        try
        {
            if (!_bagOnbellek.TryGetValue(key, out var onbellek))
            {
                var provider = await _kuranFabrika.GetAsync();
                var liste = await provider.SureAyetleriGetirAsync(bag.Sure);
                var sure = await provider.SureGetirAsync(bag.Sure);
                // Checks the range against the sura's verse count. A missing sura or a bad range
                // throws into the catch, which hides the card.
                if (sure is null || !bag.Gecerli(_ => sure.AyetSayisi))
                    throw new InvalidDataException("Bağlı âyet aralığı geçersiz.");
                var ayetler = liste.Where(a => a.AyetNo >= bag.IlkAyet && a.AyetNo <= bag.SonAyet).OrderBy(a => a.AyetNo).ToList();
                // Requires exactly the expected number of verses, all with Arabic text, so a gap
                // throws instead of showing a partial range.
                if (ayetler.Count != bag.AyetSayisi || ayetler.Any(a => string.IsNullOrWhiteSpace(a.Arapca)))
                    throw new InvalidDataException("Bağlı âyetler eksik.");
                onbellek = (ayetler, bag.Etiket(sure.TurkceAd));
                _bagOnbellek[key] = onbellek;
            }

            // Checked after caching, so a slow load still fills the cache even when its result is
            // discarded.
            if (request != _duaIstek) return;
            foreach (var ayet in onbellek.Ayetler.Take(KartAyetEnCok))
                AyetBloklari.Children.Add(AyetBlogu(ayet));
            // A 15-verse link shows 10 blocks and then "… ve 5 âyet daha — tamamı okuyucuda".
            if (bag.AyetSayisi > KartAyetEnCok)
            {
                AyetBloklari.Children.Add(new Label
                {
                    Text = $"… ve {bag.AyetSayisi - KartAyetEnCok} âyet daha — tamamı okuyucuda",
                    FontSize = 12, TextColor = (Color)Application.Current!.Resources["BrandGoldLight"]
                });
            }
            AyetBloklari.IsVisible = true;
            MetinArapca.IsVisible = MetinOkunus.IsVisible = MetinTurkce.IsVisible = false;
            MetinKaynak.Text = onbellek.Etiket;
            MetinKaynak.IsVisible = true;
            _metinKartEnCok = BagliKartEnCok;
            KartYukseklikleriniAyarla();
            _gosterilenMetin = key;
            // The reader button opens at the first verse of the range.
            _gosterilenAyet = new HazirAyet(bag.Sure, bag.IlkAyet);
            MetinKart.IsVisible = OkuyucudaAcDugme.IsVisible = true;
            SemanticProperties.SetDescription(OkuyucudaAcDugme, $"{onbellek.Etiket}: Kur'an okuyucusunda aç");
        }
        catch (Exception ex)
        {
            Gunluk.Hata("zikir", ex, "bağlı âyet okunamadı");
            if (request == _duaIstek) { _gosterilenMetin = null; _gosterilenAyet = null; MetinKart.IsVisible = OkuyucudaAcDugme.IsVisible = false; }
        }
    }

    private static View AyetBlogu(AyetGorunumu ayet)
    {
        var cream = (Color)Application.Current!.Resources["BrandCream"];
        var gold = (Color)Application.Current.Resources["BrandGoldLight"];
        // Each row holds a 28-unit round badge with the verse number, then a text column with
        // Arabic, an optional transliteration and the meaning.
        var grid = new Grid { ColumnDefinitions = { new ColumnDefinition(28), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 10 };
        var rozet = new Border
        {
            WidthRequest = 28, HeightRequest = 28, VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 6, 0, 0), Stroke = new SolidColorBrush((Color)Application.Current!.Resources["BrandGoldDark"]), StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
            Content = new Label { Text = ayet.AyetNo.ToString(System.Globalization.CultureInfo.CurrentCulture), FontSize = 12, TextColor = gold, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center }
        };
        grid.Add(rozet);
        var metin = new VerticalStackLayout { Spacing = 4 };
        metin.Add(new Label { Text = ayet.Arapca, FontFamily = "Amiri", FontSize = 26, FlowDirection = FlowDirection.RightToLeft, HorizontalTextAlignment = TextAlignment.End, LineHeight = 1.7, TextColor = cream });
        if (!string.IsNullOrWhiteSpace(ayet.Okunus)) metin.Add(new Label { Text = ayet.Okunus, FontSize = 14, FontAttributes = FontAttributes.Italic, TextColor = gold });
        metin.Add(new Label { Text = ayet.Meal, FontSize = 14, LineHeight = 1.35, TextColor = cream });
        grid.Add(metin, 1, 0);
        return grid;
    }

    private static HazirAyet? HazirAyetBul(Zikir? z)
    {
        if (z?.HazirAnahtar is not { } anahtar) return null;
        try
        {
            var tanim = HazirZikirKatalogu.Gomulu().ZikirTanimi(anahtar);
            var ayet = tanim?.Ayet;
            // A verse is used only when the catalogue entry's DuaId equals the zikir's own. A
            // zikir whose dua differs gets no verse.
            return ayet is not null && tanim!.DuaId == z.DuaId ? ayet : null;
        }
        catch (Exception ex)
        {
            // Later failures return null without logging again.
            if (!_katalogHatasiYazildi)
            {
                _katalogHatasiYazildi = true;
                Gunluk.Hata("zikir", ex, "hazır zikir kataloğu okunamadı");
            }
            return null;
        }
    }

    private async Task<(string Arapca, string Okunus, string Meal, string Kaynak)?> AyetGetirAsync(HazirAyet a)
    {
        if (_ayetOnbellek.TryGetValue((a.Sure, a.Ayet), out var onbellek)) return onbellek;
        var provider = await _kuranFabrika.GetAsync();
        var liste = await provider.SureAyetleriGetirAsync(a.Sure);
        var ayet = liste.FirstOrDefault(x => x.AyetNo == a.Ayet);
        // A missing or empty verse returns null without being cached, so a later call tries again.
        if (ayet is null || string.IsNullOrWhiteSpace(ayet.Arapca)) return null;
        var sure = await provider.SureGetirAsync(a.Sure);
        // Uses the trimmed Turkish sura name with the verse number, falling back to "sura:verse"
        // such as "2:255" when no name is available.
        var kaynak = sure is not null && !string.IsNullOrWhiteSpace(sure.TurkceAd) ? $"{sure.TurkceAd.Trim()} {a.Ayet}" : $"{a.Sure}:{a.Ayet}";
        var sonuc = (ayet.Arapca, ayet.Okunus, ayet.Meal, kaynak);
        _ayetOnbellek[(a.Sure, a.Ayet)] = sonuc;
        return sonuc;
    }

    private async void OkuyucudaAc_Clicked(object? sender, EventArgs e)
    {
        if (_gosterilenAyet is not { } a) return;
        // An async void handler, so navigation errors are caught and logged here instead of
        // escaping.
        try { await Shell.Current.GoToAsync($"kuran?sure={a.Sure}&ayet={a.Ayet}"); }
        catch (Exception ex) { Gunluk.Hata("zikir", ex, "okuyucu açılamadı"); }
    }

    // — geri bildirim —
    private void Geribildirim(bool hedefte, bool tamam)
    {
        if (_titresim)
        {
            try
            {
                if (hedefte)
                {
                    // Reaching a step or counter target vibrates for 450 ms and completing a whole
                    // tesbihat for 700 ms. Ordinary counts use a short haptic click.
                    if (Vibration.Default.IsSupported) Vibration.Default.Vibrate(TimeSpan.FromMilliseconds(tamam ? 700 : 450));
                }
                else if (HapticFeedback.Default.IsSupported) HapticFeedback.Default.Perform(HapticFeedbackType.Click);
            }
            catch (Exception) { }
        }
        if (_ses) TikSesi();
    }

    private static void TikSesi() { }

    private void HedefDuyur(bool tamam)
    {
        // Announcement failures are ignored; the visible status text still changes.
        try { SemanticScreenReader.Announce(tamam ? "Tesbihat tamamlandı" : "Hedefe ulaşıldı"); } catch (Exception) { }
    }

    // — ayar paneli —
    private void Ayarlar_Clicked(object? sender, EventArgs e)
    {
        // While _ayarAcik is set, Say ignores counts and the Windows key handler returns early.
        // SesTusuGuncelle turns the volume keys off.
        _ayarAcik = true;
        AyarPaneli.IsVisible = true;
        SesTusuGuncelle();
    }

    private void AyarKapat_Clicked(object? sender, EventArgs e) => AyariKapat();
    private void AyarKapat_Tapped(object? sender, TappedEventArgs e) => AyariKapat();
    private void AyarIc_Tapped(object? sender, TappedEventArgs e) { /* panelin içine yapılan dokunuş kapatmasın */ }

    private void AyariKapat()
    {
        _ayarAcik = false;
        AyarPaneli.IsVisible = false;
        SesTusuGuncelle();
    }

    private void Titresim_Toggled(object? sender, ToggledEventArgs e)
    {
        if (!_hazir) return;
        _titresim = e.Value;
        Preferences.Default.Set(AnahtarTitresim, _titresim);
    }

    private void Ses_Toggled(object? sender, ToggledEventArgs e)
    {
        if (!_hazir) return;
        _ses = e.Value;
        Preferences.Default.Set(AnahtarSes, _ses);
    }

    private void SesTusu_Toggled(object? sender, ToggledEventArgs e)
    {
        if (!_hazir) return;
        _sesTusu = e.Value;
        Preferences.Default.Set(AnahtarSesTusu, _sesTusu);
        SesTusuGuncelle();
    }

    private void SesTusuGuncelle()
    {
        // Volume keys count only when enabled, the page is visible and settings are closed. It is
        // called whenever any of these three changes.
        SesTusuKopru.Etkin = _sesTusu && _gorunur && !_ayarAcik;
    }

    private void SesTusunaBasildi(bool artir) => MainThread.BeginInvokeOnMainThread(() =>
    {
        // True counts as a manual tap, so tempo is learned; false undoes through GeriAl. Both run
        // on the main thread because they update controls.
        if (artir) Say(elle: true); else GeriAl();
    });

    protected override bool OnBackButtonPressed()
    {
        // Always returns true, so the system never pops the page directly and navigation always
        // passes through GeriGitAsync.
        if (_ayarAcik) { AyariKapat(); return true; }
        _ = GeriGitAsync();
        return true;
    }

    private async Task GeriGitAsync()
    {
        if (_ayarAcik) { AyariKapat(); return; }
        // Saves before navigating, because the page may be torn down once it is popped.
        _servis.HemenKaydet();
        var yigin = Shell.Current.Navigation.NavigationStack;
        // Looks for a list page below the current one. If there is none, the user is sent to
        // "zikirler" after the pop, so a counter opened directly still lands on the list.
        var listeVar = yigin.Take(Math.Max(0, yigin.Count - 1)).Any(p => p is ZikirListesiSayfasi);
        await Shell.Current.GoToAsync("..");
        if (!listeVar) await Shell.Current.GoToAsync("zikirler");
    }

    // — hardware space / volume key adımı —

#if WINDOWS
    private Microsoft.UI.Xaml.UIElement? _winIcerik;
#endif

    /// <summary>Tuşlar pencerenin içerik kökünde dinlenir.</summary>
    private void WinTusBagla()
    {
#if WINDOWS
#pragma warning disable CA1416, CA1422
        // Detaches first so repeated appearances do not stack handlers.
        WinTusCoz();
        // Off Windows the platform view is not a WinUI window, and no keys are bound.
        if (Window?.Handler?.PlatformView is not Microsoft.UI.Xaml.Window pencere) return;
        if (pencere.Content is not Microsoft.UI.Xaml.UIElement icerik) return;
        _winIcerik = icerik;
        icerik.KeyDown += WinTusaBasildi;
#pragma warning restore CA1416, CA1422
#endif
    }

    private void WinTusCoz()
    {
#if WINDOWS
        if (_winIcerik is null) return;
        _winIcerik.KeyDown -= WinTusaBasildi;
        _winIcerik = null;
#endif
    }

#if WINDOWS

    private void WinTusaBasildi(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (_ayarAcik || _winIcerik is null) return;
        // Düğme/düzenleme denetimleri kendi davranışını korusun
        if (Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(_winIcerik.XamlRoot)
            is Microsoft.UI.Xaml.Controls.Primitives.ButtonBase or Microsoft.UI.Xaml.Controls.TextBox)
            return;
        switch (e.Key)
        {
#pragma warning disable CA1416
            // Enter and Space count like a tap and are marked handled so they go no further.
            case Windows.System.VirtualKey.Enter or Windows.System.VirtualKey.Space:
            {
                Say(elle: true);
                e.Handled = true;
                break;
            }
            // Backspace undoes the last count and is marked handled.
            case Windows.System.VirtualKey.Back:
            {
                GeriAl();
                e.Handled = true;
                break;
            }
#pragma warning restore CA1416
        }
    }
#endif
}
