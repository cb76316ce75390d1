/*
 * Shows today's prayer times for the stored location and keeps them current. A per-second tick
 * (SayacTik) drives the countdown, the card styling, the time-of-day background and the reload
 * when the local day changes. OnAppearing subscribes listeners, starts the one-shot health check
 * and daily-content loads, then either loads data or only reschedules notifications.
 * VerileriYukleAsync shares _bugun, _konum, _dilim and _yuklenenGun with the tick; a _yukleniyor
 * guard allows one load at a time. OnDisappearing undoes the subscriptions and stops the timer and
 * the pulse animation.
 */
using System.Net.Http.Json;
using HusuVakti.App.Controls;
using HusuVakti.App.Models;
using HusuVakti.App.Services;
using HusuVakti.App.WinUI;
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Kuran;
using HusuVakti.Core.Models;
using HusuVakti.Core.Ui;
using HusuVakti.Core.Vakitler;
using Microsoft.Maui.Controls.Shapes;
using Color = Microsoft.Maui.Graphics.Color;
using ContentPage = Microsoft.Maui.Controls.ContentPage;
using GeriSayimSeviyesi = HusuVakti.Core.Vakitler.GeriSayimSeviyesi;
using VakitDurumu = HusuVakti.Core.Vakitler.VakitDurumu;
using VakitDurumSatiri = HusuVakti.Core.Vakitler.VakitDurumSatiri;

namespace HusuVakti.App;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Runs on every tick but only starts a transition when the active period differs from the
    /// stored one, so the crossfade is not restarted each second.
    /// </summary>
    void ArkaplaniGuncelle(VakitDurumSonucu sonuc)
    {
        if (!ArkaplanAyarlari.Acik) return;
        var periyot = ArkaplanEslemesi.AktifPeriyot(sonuc);
        if (periyot == _arkaplanPeriyot) return;
        // The period is stored before the fade starts, so ticks that arrive during the 700 ms fade
        // see no change and start nothing.
        _arkaplanPeriyot = periyot;
        // Fire-and-forget, so the tick does not wait for the fade to finish.
        _ = GorseleGecAsync(ArkaplanEslemesi.GorselAdi(periyot), TonRengi(periyot));
    }

    // İki Image slotu arası çapraz geçiş: yeni görsel opak inerken eski silinir (700 ms CubicInOut)
    async Task GorseleGecAsync(string dosya, Color ton)
    {
        // The slot not currently shown becomes the new one. The flag flips before any await, so
        // consecutive calls alternate between the A and B slots.
        var yeni = _arkaplanAGosteriliyor ? ArkaplanB : ArkaplanA;
        var eski = _arkaplanAGosteriliyor ? ArkaplanA : ArkaplanB;
        _arkaplanAGosteriliyor = !_arkaplanAGosteriliyor;

        // The scrim is tinted for the new period and made visible before the image is swapped in.
        ScrimiKur(ton);
        ScrimKatmani.IsVisible = true;

        yeni.Source = ImageSource.FromFile(dosya);
        // İlk arka plan (eski görünmüyor) anında gelir; sonrakiler 700 ms çapraz geçiş
        if (eski.IsVisible && NabizYardimcisi.AnimasyonlarAcik())
        {
            yeni.Opacity = 0;
            yeni.IsVisible = true;
            await yeni.FadeToAsync(1, 700, Easing.CubicInOut);
        }
        else
        {
            yeni.Opacity = 1;
            yeni.IsVisible = true;
        }

        // The old slot is hidden only after the new one is fully opaque. Its source is cleared and
        // its opacity reset to 1, leaving it ready for the next swap.
        eski.IsVisible = false;
        eski.Source = null;
        eski.Opacity = 1;
    }

    // Okunabilirlik örtüsü: üstte vakit tonunun seyreltilmiş hali, ortada ve altta koyu lacivert
    void ScrimiKur(Color ton)
    {
        // The gradient runs top to bottom in relative coordinates: the period tone at 0.8 alpha at
        // the top, then the dark colour at 0.74 in the middle and 0.88 at the bottom.
        var koyu = Color.FromArgb("#020617");
        ScrimKatmani.Background = new LinearGradientBrush(
            new GradientStopCollection
            {
                new GradientStop(ton.WithAlpha(0.8f), 0f),
                new GradientStop(koyu.WithAlpha(0.74f), 0.5f),
                new GradientStop(koyu.WithAlpha(0.88f), 1f)
            },
            new Point(0, 0),
            new Point(0, 1));
    }

    /// <summary>
    /// Width is not positive before the page is measured, so the single-line slogan is used until a
    /// real width below 520 is known.
    /// </summary>
    void SloganiUyarla()
    {
        // 520 pt altında slogan iki satır olarak gösterilir
        var xaml = Width > 0 && Width < 520 ? SloganIkiSatir : SloganTekSatir;
        // Text is assigned only when it differs, so repeated size events do not reset the label.
        if (Slogan.Text != xaml) Slogan.Text = xaml;
    }

    void DuzeniUyarla()
    {
        // Wide layout uses two fixed columns of 520 and 480 with 28 spacing, 1028 in total,
        // centred. Narrow layout collapses column 1 to zero and moves the daily cards to row 1,
        // spanning both columns.
        bool genis = Width >= GenisDuzenEsigi;

        AnaIzgara.HorizontalOptions = genis ? LayoutOptions.Center : LayoutOptions.Fill;
        AnaIzgara.ColumnSpacing = genis ? 28 : 0;
        AnaIzgara.ColumnDefinitions[0].Width = genis
            ? new GridLength(520)
            : GridLength.Star;
        AnaIzgara.ColumnDefinitions[1].Width = genis
            ? new GridLength(480)
            : new GridLength(0);

        if (genis)
        {
            Grid.SetRow(GunlukKartlar, 0);
            Grid.SetColumn(GunlukKartlar, 1);
            Grid.SetColumnSpan(GunlukKartlar, 1);
            GunlukKartlar.MaximumWidthRequest = 480;
        }
        else
        {
            Grid.SetRow(GunlukKartlar, 1);
            Grid.SetColumn(GunlukKartlar, 0);
            Grid.SetColumnSpan(GunlukKartlar, 2);
            GunlukKartlar.MaximumWidthRequest = 520;
        }

        // Narrow layout caps the verse, hadith and prayer texts at a few lines; the "more" links
        // below are shown only then.
        AyetArapca.MaxLines = genis ? 4 : 2;
        AyetMetin.MaxLines = genis ? 10 : 3;
        HadisMetin.MaxLines = genis ? 12 : 3;
        DuaMetin.MaxLines = genis ? 12 : 3;

        // Genişte metin izin verdiği kadar tam açılır; "daha fazlası ›" yalnız dar düzende anlamlı
        AyetDevam.IsVisible = !genis;
        HadisDevam.IsVisible = !genis;
        DuaDevam.IsVisible = !genis;
    }

    protected override async void OnAppearing()
    {
        // Each handler is removed before it is added, so repeated appearances never leave a double
        // subscription.
        base.OnAppearing();

        // Arka plan ayarı dinleyicisi ve ilk görsel
        ArkaplanAyarlari.Degisti -= ArkaplanTercihiDegisti;
        ArkaplanAyarlari.Degisti += ArkaplanTercihiDegisti;
        ArkaplanDurumunuUygula();

        _ilerleme.Degisti -= HatimDegisti;
        _ilerleme.Degisti += HatimDegisti;
        HatimKartiniGuncelle();

        // Reminder planning runs on every appearance, fire-and-forget.
        _ = _virdHatirlatma.PlanlaAsync();

        // Sunucu sağlığı bir kez sınanır; sayfa gezinmelerinde MainPage OnAppearing yeniden tetiklenir
        if (!_saglikKontroluYapildi)
        {
            // The flag is set before the call. SunucuDurumunuGuncelleAsync clears it again on
            // failure while its own retries run.
            _saglikKontroluYapildi = true;
            _ = SunucuDurumunuGuncelleAsync();
        }

        // Günlük içerik de bir kez, arka planda yüklenir
        if (!_gunlukYuklendi)
        {
            _gunlukYuklendi = true;
            _ = GunlukIcerikYukleAsync();
        }

        // With no stored location the page goes to the search route and returns early, so the
        // timer is not started.
        var konum = _konumDeposu.Getir();
        if (konum is null)
        {
            await Shell.Current.GoToAsync("konum-arama");
            return;
        }
        else if (_konum is null || _bugun is null || !_konum.Equals(konum))
            await VerileriYukleAsync(konum);
        else
        {
            // Aynı konum: geri sayım devam eder, bildirimler sessizce yenilenir
            try { await _bildirimServisi.VakitleriPlanlaAsync(_bugun, _dilim, _clock); }
            catch { /* Bildirim planlama başarısızlığı arayüzü bozmaz */ }
        }

        // Reached only when a location exists; the timer is restarted on every appearance and
        // stopped in OnDisappearing.
        _sayac.Start();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Mirrors OnAppearing so the hidden page neither reacts to setting changes nor keeps
        // ticking or pulsing.
        ArkaplanAyarlari.Degisti -= ArkaplanTercihiDegisti;
        _ilerleme.Degisti -= HatimDegisti;
        _sayac.Stop();
        if (_nabizAktif)
        {
            _nabizAktif = false;
            NabizYardimcisi.Durdur(this);
        }
    }

    void NabizDurumunuGuncelle(bool acil)
    {
        // The pulse starts once, when the urgent state begins and animations are enabled. The
        // stroke setter and the condition reading _nabizAktif are passed to NabizYardimcisi.
        if (acil && !_nabizAktif && NabizYardimcisi.AnimasyonlarAcik())
        {
            _nabizAktif = true;
            NabizYardimcisi.Baslat(this,
                alfa => GeriSayimKart.Stroke = _kizilMat.WithAlpha(alfa),
                () => _nabizAktif);
        }
        else if (!acil && _nabizAktif)
        {
            // The pulse stops only on leaving the urgent state; while urgent, later ticks leave it
            // running.
            _nabizAktif = false;
            NabizYardimcisi.Durdur(this);
        }
    }

    async Task VerileriYukleAsync(SeciliKonum konum)
    {
        // Only one load runs at a time. A location requested meanwhile overwrites any earlier
        // pending one, so the latest request wins.
        if (_yukleniyor)
        {
            // Yükleme sürerken gelen konum saklanır; yükleme bitince gerekirse onunla yeniden yüklenir
            _bekleyenKonum = konum;
            return;
        }
        _yukleniyor = true;

        try
        {
            // The date comes from the location's time zone, not the device's. At 22:30 UTC in a
            // UTC+3 zone the local time is 01:30, so the next day's times are fetched.
            var dilim = KonumDeposu.DilimCoz(konum);
            var yerel = TimeZoneInfo.ConvertTime(_clock.UtcNow, dilim);
            var bugunTarih = DateOnly.FromDateTime(yerel.DateTime);

            // Along with today's times, this returns the next day's imsak as a string and a flag
            // telling whether the times were computed on the device.
            var (dto, imsakStr, yerelHesap) = await _vakitSaglayici.GetBugunVeErtesiImsakAsync(konum, bugunTarih);

            // State is replaced only after the fetch succeeds, so a failed load keeps the previous
            // day's data and countdown.
            _dilim = dilim;
            _konum = konum;
            _bugun = ApiVakitSaglayici.DtoToGunlukVakitler(dto, bugunTarih);
            _ertesiImsak = ApiVakitSaglayici.SaatCoz(imsakStr);
            _yuklenenGun = bugunTarih;
            _yerelHesap = yerelHesap;
            _sonYukleme = _clock.UtcNow;

            KonumAd.Text = konum.Ad;
            HicriTarih.Text = dto.Hijri.Formatted;

            ImsakSaat.Text = dto.Imsak;
            GunesSaat.Text = dto.Gunes;
            OgleSaat.Text = dto.Ogle;
            IkindiSaat.Text = dto.Ikindi;
            AksamSaat.Text = dto.Aksam;
            YatsiSaat.Text = dto.Yatsi;

            VeriDurumu.Text = yerelHesap
                ? "Sunucuya ulaşılamadı — vakitler cihazda hesaplandı (Diyanet yöntemi)."
                : "";

            // Refreshes the countdown and cards at once instead of waiting for the next tick.
            SayacTik();

            // Aynı vakitler ve konum için bildirimler yeniden planlanmaz
            var imza = (_bugun, _ertesiImsak, konum);
            // Tuple equality compares each element, so identical times, next imsak and location
            // skip the persistent-notification save and the rescheduling. The finally block still
            // runs after this return.
            if (Equals(_planlananImza, imza)) return;

            // Kalıcı bildirim için vakit verisi kaydedilir
            KaliciBildirimVerisi.Kaydet(_bugun, _ertesiImsak, _dilim.Id, konum.Ad, konum.Lat, konum.Lon);
            if (_bildirimServisi.Acik)
                KaliciBildirim.Baslat();
            // The signature is recorded before scheduling, so a scheduling failure is not retried
            // for the same data.
            _planlananImza = imza;

            try { await _bildirimServisi.VakitleriPlanlaAsync(_bugun, _dilim, _clock); }
            catch { /* Bildirim planlama başarısızlığı arayüzü bozmaz */ }
        }
        catch (VakitVerisiYokException)
        {
            VeriDurumu.Text = "Bu konum ve gün için vakit hesaplanamadı.";
        }
        catch (Exception)
        {
            VeriDurumu.Text = "Vakit verisi yüklenirken hata oluştu.";
        }
        finally
        {
            // The guard is released in every outcome. A pending location is loaded only if it
            // differs from the one now held.
            _yukleniyor = false;

            // Yükleme sırasında farklı bir konum seçildiyse o konum hemen yüklenir
            var bekleyen = _bekleyenKonum;
            _bekleyenKonum = null;
            if (bekleyen is not null && !bekleyen.Equals(_konum))
                _ = VerileriYukleAsync(bekleyen);
        }
    }

    // Saniyelik sayaç tiki: gün değiştiyse veriyi yeniler, geri sayımı ve vakit kartlarını günceller
    void SayacTik()
    {
        // Nothing is drawn until a load has succeeded at least once.
        if (_bugun is null || _konum is null) return;

        var anlik = _clock.UtcNow;
        var yerel = TimeZoneInfo.ConvertTime(anlik, _dilim);
        // A new local day triggers a reload and ends this tick. While a load is already running,
        // the tick keeps using the current data.
        if (DateOnly.FromDateTime(yerel.DateTime) != _yuklenenGun && !_yukleniyor)
        {
            _ = VerileriYukleAsync(_konum);
            return;
        }

        // Yerel hesaplamaya düşülmüşse sunucu periyodik olarak yeniden denenir
        if (_yerelHesap
            && !_yukleniyor
            && ApiVakitSaglayici.YenidenDenemeZamani(_sonYukleme, anlik))
        {
            // The retry time is moved forward before the load starts, so later ticks do not fire
            // duplicate retries.
            _sonYukleme = anlik;
            // Kayıtlı konum tercih edilir; yoksa mevcut konumla yenilenir
            _ = VerileriYukleAsync(_konumDeposu.Getir() ?? _konum);
        }

        var sonuc = VakitDurumHesaplayici.Hesapla(_bugun, _ertesiImsak, _dilim, anlik);
        ArkaplaniGuncelle(sonuc);

        // A negative remaining time is shown as zero. Hours use TotalHours, so 25 h 3 min 7 s
        // displays as 25:03:07.
        var kalan = sonuc.KalanSure < TimeSpan.Zero ? TimeSpan.Zero : sonuc.KalanSure;
        GeriSayim.Text = $"{(int)kalan.TotalHours:D2}:{kalan.Minutes:D2}:{kalan.Seconds:D2}";

        // "(yarın)" is appended when the next time is the following day's imsak.
        SiradakiVakitAdi.Text = sonuc.SiradakiErtesiGununImsagi
            ? VakitMetinleri.TurkceAd(sonuc.SiradakiTur) + " (yarın)"
            : VakitMetinleri.TurkceAd(sonuc.SiradakiTur);

        // The 30-minute level uses amber, the 10-minute level uses red and shows the warning icon,
        // and any other level uses gold.
        var (sayacRengi, ikonRengi, uyariGorunur) = sonuc.Seviye switch
        {
            GeriSayimSeviyesi.Uyari30Dk => (_amber, _amber, false),
            GeriSayimSeviyesi.Acil10Dk => (_kizilMat, _kizilMat, true),
            _ => (_gold, _goldLight, false)
        };

        NabizDurumunuGuncelle(sonuc.Seviye == GeriSayimSeviyesi.Acil10Dk);
        // While pulsing, the card stroke is driven by the pulse callback, so the tick does not
        // overwrite it.
        if (!_nabizAktif)
            GeriSayimKart.Stroke = sayacRengi;
        GeriSayim.TextColor = ikonRengi;
        UyariIkonu.IsVisible = uyariGorunur;

        foreach (VakitDurumSatiri satir in sonuc.Vakitler)
        {
            // Every type in sonuc.Vakitler must have a row in _satirlar; First throws otherwise.
            var (_, kart, etiket) = _satirlar.First(s => s.Tur == satir.Tur);
            switch (satir.Durum)
            {
                // Past times are dimmed to 0.48 opacity. The next time gets a dark-gold border,
                // and the current time gets a 2-wide gold border.
                case VakitDurumu.Gecmis:
                    kart.Opacity = 0.48;
                    kart.Stroke = _cizgi;
                    kart.StrokeThickness = 1;
                    etiket.TextColor = _cream;
                    break;
                case VakitDurumu.Siradaki:
                    kart.Opacity = 1;
                    kart.Stroke = _goldDark;
                    kart.StrokeThickness = 1;
                    etiket.TextColor = _goldLight;
                    break;
                case VakitDurumu.Aktif:
                    kart.Opacity = 1;
                    kart.Stroke = _gold;
                    kart.StrokeThickness = 2;
                    etiket.TextColor = _gold;
                    break;
                default:
                    kart.Opacity = 1;
                    kart.Stroke = _cizgi;
                    kart.StrokeThickness = 1;
                    etiket.TextColor = _goldLight;
                    break;
            }
        }

        // Namaz kılındı işaretleri güncellenir
        NamazIsaretleriniGuncelle(sonuc.Vakitler);
    }

    /// <summary>
    /// Each button only navigates to its Shell route.
    /// </summary>
    void KonumDegistir_Clicked(object? sender, EventArgs e)
        => _ = Shell.Current.GoToAsync("konum-arama");

    void SesIndir_Clicked(object? sender, EventArgs e)
        => _ = Shell.Current.GoToAsync("ses-indir");

    void Kible_Clicked(object? sender, EventArgs e)
        => _ = Shell.Current.GoToAsync("kible");

    void Hakkinda_Clicked(object? sender, EventArgs e)
        => _ = Shell.Current.GoToAsync("hakkinda");

    #region Hatim ve virdim
    /// <summary>
    /// The refresh is posted to the main thread, whichever thread raises the event, because it
    /// writes to controls.
    /// </summary>
    void HatimDegisti()
        => MainThread.BeginInvokeOnMainThread(HatimKartiniGuncelle);

    void HatimKartiniGuncelle()
    {
        var ozet = _ilerleme.HatimOzeti();
        HatimMetin.Text = $"Hatim: {ozet.Okunan}/{ozet.Toplam} cüz";
        // A zero total shows an empty bar instead of dividing by zero; 12 of 30 cüz gives 0.4.
        HatimBar.Progress = ozet.Toplam == 0 ? 0 : (double)ozet.Okunan / ozet.Toplam;

        var hedef = _ilerleme.Hedef;
        if (hedef is not null && _ilerleme.Ilerleme() is { } vird)
        {
            VirdMetin.Text = vird.Tamam ? "Bugünkü vird tamam ✓" : "Bugün " + VirdHatirlatmaPlani.Ozet(vird, hedef.Tur);
            // Max(1, …) guards a zero target, and Min caps the bar when the target is exceeded: 7
            // of 5 gives 1.4, shown as 1.
            VirdBar.Progress = Math.Min(1.0, vird.Yapilan / (double)Math.Max(1, vird.Hedef));
            VirdBar.IsVisible = true;
        }
        else
        {
            VirdMetin.Text = "Günlük vird hedefi koy";
            VirdBar.IsVisible = false;
        }
        // The card's accessibility description joins the hatim and vird texts.
        SemanticProperties.SetDescription(HatimKart, $"{HatimMetin.Text}. {VirdMetin.Text}");
    }

    /// <summary>
    /// Without a vird target, tapping opens the target settings instead of the reader.
    /// </summary>
    void Hatim_Tapped(object? sender, EventArgs e)
        => _ = Shell.Current.GoToAsync(_ilerleme.Hedef is null ? "vird-ayar" : "kuran");

    void VirdAyar_Clicked(object? sender, EventArgs e)
        => _ = Shell.Current.GoToAsync("vird-ayar");

    void Kuran_Clicked(object? sender, EventArgs e)
        => _ = Shell.Current.GoToAsync("kuran");

    void Hadis_Clicked(object? sender, EventArgs e)
        => _ = Shell.Current.GoToAsync("hadis");

    void Zikirmatik_Clicked(object? sender, EventArgs e)
        => _ = ZikirGiris.GitAsync();
    #endregion

    #region Günlük içerik
    // Ayet, hadis ve dua aynı saatle birlikte yüklenir; dokunma bağlantıları yüklenen içeriğin kimliğine (sure/ayet, id) bağlanır
    async Task GunlukIcerikYukleAsync()
    {
        // All three loads share one clock and run concurrently. Each catches its own exceptions,
        // so WhenAll always completes normally.
        var saat = GunlukSaati();
        await Task.WhenAll(
            AyetiYukleAsync(saat),
            HadisiYukleAsync(saat),
            DuayiYukleAsync(saat));
    }

    /// <summary>
    /// Günlük içeriğin seçiminde kullanılan saat
    /// </summary>
    IClock GunlukSaati() => _clock;

    async Task AyetiYukleAsync(IClock saat)
    {
        try
        {
            // The card stays hidden unless the service returns a verse. The stored surah and verse
            // numbers are what the tap handler opens.
            var servis = await _kuranFabrika.GetAsync();
            var ayet = await servis.GununAyetiAsync(saat);
            if (ayet is null) return;

            _gununAyeti = (ayet.SureNo, ayet.AyetNo);
            AyetArapca.Text = ayet.Arapca;
            AyetMetin.Text = ayet.Meal ?? "";
            AyetKaynak.Text = $"{ayet.SureNo}:{ayet.AyetNo}";
            AyetKart.IsVisible = true;
        }
        catch (Exception)
        {
            // Günlük içerik arayüzü bloke etmez — öge gizli kalır
        }
    }

    async Task HadisiYukleAsync(IClock saat)
    {
        try
        {
            // Same pattern as the verse: the card is shown and the id stored only when a hadith is
            // returned.
            var servis = await _hadisFabrika.GetAsync();
            var hadis = await servis.GununHadisiAsync(saat);
            if (hadis is null) return;

            _gununHadisiId = hadis.Id;
            HadisMetin.Text = hadis.Ozet;
            HadisKaynak.Text = hadis.Sihhat;
            HadisKart.IsVisible = true;
        }
        catch (Exception)
        {
            // Günlük içerik arayüzü bloke etmez — öge gizli kalır
        }
    }

    async Task DuayiYukleAsync(IClock saat)
    {
        try
        {
            // The prayer comes from the dua factory's service; its Ozet and Sihhat fill the text
            // and source labels.
            var servis = await _duaFabrika.GetAsync();
            var dua = await servis.GununHadisiAsync(saat);
            if (dua is null) return;

            _gununDuasiId = dua.Id;
            DuaMetin.Text = dua.Ozet;
            DuaKaynak.Text = dua.Sihhat;
            DuaKart.IsVisible = true;
        }
        catch (Exception)
        {
            // Günlük içerik arayüzü bloke etmez — öge gizli kalır
        }
    }

    void GununAyeti_Tapped(object? sender, EventArgs e)
    {
        // Tapping before the verse has loaded does nothing.
        if (_gununAyeti is (int sure, int ayet))
            _ = Shell.Current.GoToAsync($"kuran?sure={sure}&ayet={ayet}");
    }

    void GununHadisi_Tapped(object? sender, EventArgs e)
    {
        if (_gununHadisiId is int id)
            _ = Shell.Current.GoToAsync($"hadis?id={id}");
    }

    void GununDuasi_Tapped(object? sender, EventArgs e)
    {
        // Dua, hadis sayfasında dua kaynağıyla açılır
        if (_gununDuasiId is int id)
            _ = Shell.Current.GoToAsync($"hadis?kaynak=dua&id={id}");
    }
    #endregion

    // Mini pencereyi açar, ana pencereyi gizler ve mini görünümü kaydeder
    void MiniGorunum_Clicked(object? sender, EventArgs e)
    {
        // The mini window is opened or brought forward first, then the main window is hidden and
        // mini view is saved as the current view.
        MiniPencereYonetici.AcVeyaOneGetir();
        TrayYonetici.PencereyiGizle();
        MiniPencereYonetici.GorunumuMiniKaydet();
    }

    async Task SunucuDurumunuGuncelleAsync()
    {
        try
        {
            // A null body or missing version still counts as live and shows "?" as the version.
            var saglik = await _httpClient.GetFromJsonAsync<SaglikYaniti>("/health");
            SunucuDurumu.Text = $"Sunucu: canlı (v{saglik?.Version ?? "?"})";
            SunucuDurumu.TextColor = _gold;
            _saglikKontroluYapildi = true;  // Başarılı — sonraki girişte tekrar sınanmasın
            _saglikDenemesi = 0;
        }
        catch (Exception e)
        {
            SunucuDurumu.Text = "Sunucu: çevrimdışı";
            SunucuDurumu.TextColor = _muted;

            // Başarısızlıkta sağlık sınaması belirlenen aralıklarla arka planda yinelenir
            _saglikKontroluYapildi = false;
            // After all delays in SaglikYenidenDeneme are used, a warning is logged and retrying
            // stops. With three delays, the check runs at most four times.
            if (_saglikDenemesi >= SaglikYenidenDeneme.Length)
            {
                Gunluk.Uyari("ag", $"Sunucu sağlık kontrolü başarısız, yeniden denemeler bitti — {e.GetType().Name}");
                return;
            }

            // The post-increment makes each retry take the next delay in order.
            var aralik = SaglikYenidenDeneme[_saglikDenemesi++];
            Gunluk.Bilgi("ag", $"Sunucu sağlık kontrolü başarısız ({e.GetType().Name}); {aralik.TotalSeconds:0} sn sonra yeniden denenecek");
            await Task.Delay(aralik);

            // The retry awaits itself recursively, so the chain ends either on success, which
            // resets the counter, or when the delays run out.
            await SunucuDurumunuGuncelleAsync();
        }
    }
}
