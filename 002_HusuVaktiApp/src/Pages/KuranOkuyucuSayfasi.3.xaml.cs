/*
 * Turns keyboard, wheel, picker and toolbar input into page or chapter navigation through
 * SayfaDegistirAsync, HareketUygulaAsync, SayfaAcAsync and SureAcAsync. Player events arrive off
 * the UI thread and are moved to the main thread. There, VurguUygula flags the playing row,
 * TakipSayfasiAsync moves page view to the recited verse, and keep-screen-on is reapplied. The
 * fields _sayfaNo, _gorunum, _calanSatir and _oncekiCalanSayfa carry state between these paths.
 * The last reading place lives in Preferences, and chapter audio is fetched and merged into a
 * cached file for offline listening.
 */
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Storage;
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Kuran;
using HusuVakti.App.Services;

namespace HusuVakti.App.Pages;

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
            if (kok is not { } anchor) return;
            var hedefSayfaM = SayfaKonumu.Hedef(anchor, delta);
            if (hedefSayfaM is not { } h) return;
            var liste = await _saglayici.SayfaAyetleriAsync(h);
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

            int hedefKare;
            // If the recited verse is already among the rows on screen, the current page is the
            // target and no turn follows.
            if (TumSatirlar().Any(a => a.SureNo == sureNo && a.AyetNo == ayetNo))
                hedefKare = _sayfaNo;
            else if (SayfaKonumu.AyettenSayfaya(await _saglayici.AyetinSayfasiAsync(sureNo, ayetNo)) is { } ham)
            {
                // İkişer basımda ayet gösterilen çiftin içindeyse çift yerinde kalır.
                if (_ikiSayfa && SayfaCifti.Cift(ham) is { } c && c.Sol == _sayfaNo) hedefKare = c.Sol;
                else hedefKare = ham;
            }
            else return;

            // _oncekiCalanSayfa is overwritten before the check, so the next recited verse is
            // compared with this one's page. TakipHedefi weighs the shown page, the previous page
            // and the new one, and a null result means stay.
            var onceki = _oncekiCalanSayfa;
            _oncekiCalanSayfa = hedefKare;
            if (SayfaKonumu.TakipHedefi(_sayfaNo, onceki, hedefKare) is not { } hedef) return;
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
        if (sayfayiKullan && _gorunum == OkuyucuGorunumu.Sayfa && sayfa is >= 1 and <= 604)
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
            var surAd = _sureler.FirstOrDefault(x => x.No == sure)?.TurkceAd ?? $"Sûre {sure}";
            DevamKartiniGuncelle(sure, surAd, ayet);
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
            var oynatiliyor = _oynatici.Kip == OynaticiKipi.Surekli && _oynatici.Etkin;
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
        try
        {
            _klavye?.Dispose();
            _klavye = new HusuVakti.App.WinUI.OkuyucuKlavye(
                KisayolIsle,
                adim => TekerlekIsle(adim));
            _klavye.Baglan(this);
        }
        catch (Exception) { /* erişilebilirlik yardımcı — sessizce geç */ }
    }

    private void KlavyeCoz()
    {
        _klavye?.Dispose();
        _klavye = null;
    }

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
                var hareket = kisayol == HusuVakti.App.WinUI.OkuyucuKisayol.Sol ? YatayHareket.Geri : YatayHareket.Ileri;
                if (_gorunum == OkuyucuGorunumu.Sayfa)
                {
                    // Sayfa görünümü: yön tuşu jestle aynı yolu izler.
                    _ = HareketUygulaAsync(hareket);
                    return true;
                }
                // Metin görünümü: önceki/sonraki ayet; yön kaydırma yönü tercihine göre.
                var sonraki = (hareket == YatayHareket.Geri) == (KaydirmaYonuSec() == KaydirmaYonu.SagdanSola);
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
            if (ayetNo > 0 && (_oynatici.Kip == OynaticiKipi.Surekli || _oynatici.EzberEtkin))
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
            // The verse count passed is that of the loaded list, so the open chapter must be
            // sureNo.
            sesler = await _sesKiraat.SureSesleriAsync(sureNo, _ayetler.Count);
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
                int y = (int)Math.Round((double)t.Done * 100 / Math.Max(1, t.Total));
                SureIndirButonu.Text = $"İndiriliyor %{y}";
            }));
            var hazir = await BirlesikHazirlaAsync(_aktifSure.No, ilerleme);
            // A null result also follows the no-data alert shown inside BirlesikHazirlaAsync. The
            // button text is reset here, and finally re-enables the button on every path.
            if (hazir is null)
            {
                await DisplayAlert("Uyarı", "Ses alınamadı. İnternet bağlantınızı kontrol edin.", "Tamam");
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
