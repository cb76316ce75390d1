/*
 * Handles the reader page's navigation and reading state. It restores the last place read from
 * Preferences, or from `_oynatici` when that is active. It opens a surah either as a verse list
 * or, in page view, by handing off to `SayfaAcAsync`, and it debounces verse-text search. It also
 * slides the settings and reading-plan panels in and out. `_aktifSure`, `_sonGorunenAyetNo`,
 * `_gorunum` and `_sayfaNo` are shared by every step, and `SonOkunaniKaydet` writes them back so
 * the continue card stays in sync. The back button peels off one layer at a time: an open panel,
 * then reading mode, then the Shell page.
 */
using HusuVakti.App.Hizmetler;
using HusuVakti.Core.Kuran;

namespace HusuVakti.App.Pages;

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

        if (_oynatici.Etkin && _oynatici.SureNo >= 1 && _oynatici.SureNo <= 114)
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

        for (int i = 0; i < 30; i++)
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
                CuzOkunduDegistir(cuzNo);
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
                _ = CuzAcAsync(cuzNo);
            };

            var sagTik = new TapGestureRecognizer { Buttons = ButtonsMask.Secondary };
            // A secondary-button tap toggles the read mark without opening the part.
            sagTik.Tapped += (_, _) => CuzOkunduDegistir(cuzNo);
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
        int yuzde = (int)Math.Round(okunan * 100d / 30d);
        HatimOzet.Text = $"{okunan}/30 cüz okundu  ·  %{yuzde}";
        HatimBar.Progress = okunan / 30d;

        // The current part comes from the saved keys, not from `_oynatici`.
        int sonSure = Preferences.Get(AnahtarSonSure, 1);
        int sonAyet = Preferences.Get(AnahtarSonAyet, 1);
        KaldigiCuz.Text = $"Kaldığın yer: {CuzHesaplayici.CuzNo(sonSure, sonAyet)}. cüz";
    }
}
