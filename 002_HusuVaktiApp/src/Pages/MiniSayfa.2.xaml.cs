/*
 * Backs a compact companion page. Toolbar handlers pass window actions to MiniPencereYonetici and
 * TrayYonetici, and UltraModUygula switches between the full and one-line layouts. Three loaders
 * fill the daily verse, hadith and supplication cards. Each loader stores the item's identity in a
 * field, and the matching click handler turns that identity into a Shell route for the main
 * window.
 */
using HusuVakti.App.Services;
using HusuVakti.App.WinUI;
using HusuVakti.Core.Abstractions;
using Colors = Microsoft.Maui.Graphics.Colors;

namespace HusuVakti.App.Pages;

public partial class MiniSayfa : ContentPage
{
    /// <summary>
    /// Shows the main window before hiding this one, then calls GorunumuAnaKaydet. AnaPencereyeGit
    /// repeats these same three steps before it navigates.
    /// </summary>
    private void AnaPencere_Clicked(object? sender, EventArgs e)
    {
        TrayYonetici.PencereyiGoster();
        MiniPencereYonetici.Gizle();
        MiniPencereYonetici.GorunumuAnaKaydet();
    }

    private void Kapat_Clicked(object? sender, EventArgs e)
        => MiniPencereYonetici.Gizle();

    private void UltraToggle_Clicked(object? sender, EventArgs e)
        => MiniPencereYonetici.UltraDegistir();

    private void Opaklik_Clicked(object? sender, EventArgs e)
        => OpaklikPanel.IsVisible = !OpaklikPanel.IsVisible;

    private void OpaklikKaydirici_ValueChanged(object? sender, ValueChangedEventArgs e)
    {
        // Math.Round uses banker's rounding, so 72.5 becomes 72 and 72.6 becomes 73. That one
        // integer sets the opacity, the label "%73", and the button's description and tooltip.
        int yuzde = (int)Math.Round(e.NewValue);
        MiniPencereYonetici.OpaklikAyarla(yuzde);
        OpaklikYuzdeEtiketi.Text = $"%{yuzde}";
        SemanticProperties.SetDescription(OpaklikButon, $"Pencere opaklığı: %{yuzde}");
        ToolTipProperties.SetText(OpaklikButon, $"%{yuzde}");
    }

    public void ZeminiSaydamYap()
        => BackgroundColor = Colors.Transparent;

    public void UltraModUygula(bool ultra)
    {
        LogoKutusu.IsVisible = !ultra;
        OpaklikButon.IsVisible = !ultra;
        // The opacity panel is hidden in both modes, so a panel left open does not carry over a
        // layout switch.
        OpaklikPanel.IsVisible = false;
        MarkaEtiketi.IsVisible = !ultra;

        UltraSatir.IsVisible = ultra;
        KonumSatiri.IsVisible = !ultra;
        MiniSayimKart.IsVisible = !ultra;
        MiniVakitListesi.IsVisible = !ultra;
        MiniGunlukKartlar.IsVisible = !ultra;

        // The glyph and the accessible description always name the mode the button would switch
        // to.
        UltraToggleButon.Text = ultra ? "⊞" : "⊟";
        SemanticProperties.SetDescription(
            UltraToggleButon,
            ultra ? "Tam mini görünüme dön" : "Ultra-mini tek satır görünümü aç");
    }

    private async Task GunlukIcerikYukleAsync()
    {
        // Runs the three loads at once. Each loader catches its own exceptions, so one failure
        // does not stop the other cards from filling.
        await Task.WhenAll(AyetiYukleAsync(), HadisiYukleAsync(), DuayiYukleAsync());
    }

    private async Task AyetiYukleAsync()
    {
        try
        {
            var saglayici = await _kuranFabrika.GetAsync();
            var ayet = await saglayici.GununAyetiAsync(_clock);
            // A null verse returns early and leaves _gununAyeti unset, so MiniAyet_Clicked then
            // does nothing.
            if (ayet is null) return;

            _gununAyeti = (ayet.SureNo, ayet.AyetNo);
            MiniAyetArapca.Text = ayet.Arapca;
            MiniAyetMetin.Text  = ayet.Meal ?? "";
            MiniAyetKaynak.Text = $"{ayet.SureNo}:{ayet.AyetNo}";
            MiniAyetKart.IsVisible = true;
        }
        catch { }
    }

    private async Task HadisiYukleAsync()
    {
        try
        {
            var saglayici = await _hadisFabrika.GetAsync();
            var hadis = await saglayici.GununHadisiAsync(_clock);
            if (hadis is null) return;

            _gununHadisiId = hadis.Id;
            MiniHadisMetin.Text  = hadis.Ozet;
            MiniHadisKaynak.Text = hadis.Sihhat;
            MiniHadisKart.IsVisible = true;
        }
        catch { }
    }

    private async Task DuayiYukleAsync()
    {
        try
        {
            var saglayici = await _duaFabrika.GetAsync();
            var dua = await saglayici.GununHadisiAsync(_clock);
            if (dua is null) return;

            _gununDuasiId = dua.Id;
            MiniDuaMetin.Text  = dua.Ozet;
            MiniDuaKaynak.Text = dua.Sihhat;
            MiniDuaKart.IsVisible = true;
        }
        catch { }
    }

    private void MiniAyet_Clicked(object? sender, EventArgs e)
    {
        // The pattern checks that a verse was loaded and also unpacks it. For example, (2, 255)
        // gives the route "kuran?sure=2&ayet=255".
        if (_gununAyeti is not (int s, int a)) return;
        AnaPencereyeGit($"kuran?sure={s}&ayet={a}");
    }

    private void MiniHadis_Clicked(object? sender, EventArgs e)
    {
        if (_gununHadisiId is not int id) return;
        AnaPencereyeGit($"hadis?id={id}");
    }

    private void MiniDua_Clicked(object? sender, EventArgs e)
    {
        if (_gununDuasiId is not int id) return;
        // Supplications share the hadis route and differ only by the kaynak=dua query parameter.
        AnaPencereyeGit($"hadis?kaynak=dua&id={id}");
    }

    private void AnaPencereyeGit(string route)
    {
        TrayYonetici.PencereyiGoster();
        MiniPencereYonetici.Gizle();
        MiniPencereYonetici.GorunumuAnaKaydet();
        // GoToAsync is not awaited. The OnlyOnFaulted continuation observes a failed navigation
        // without acting on it. Without a Shell, the windows still switch but no navigation
        // happens.
        if (Shell.Current is not null)
            Shell.Current.GoToAsync(route).ContinueWith(t =>
            {
            }, TaskContinuationOptions.OnlyOnFaulted);
    }
}
