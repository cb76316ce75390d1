/*
 * Backs the daily reading-goal page: OnAppearing copies the stored goal and reminder settings from
 * KuranIlerlemeServisi into the controls, then TurGorunumunuUygula and HatirlatmaGorunumunuUygula
 * restyle them. The unit buttons, the step buttons and typed text all keep the amount between 1
 * and EnCokMiktar for the current unit. Saving asks for notification permission only when the
 * reminder is on, stores the reminder and then the goal, and navigates back. Removing stores a
 * null goal.
 */
using System.Globalization;
using HusuVakti.App.Services;
using HusuVakti.Core.Kuran;

namespace HusuVakti.App.Pages;

public partial class VirdAyarSayfasi : ContentPage
{
    private readonly KuranIlerlemeServisi _servis;
    private readonly VakitBildirimServisi _bildirim;
    private readonly Color _secili;
    private readonly Color _seciliYazi;
    private readonly Color _seciliDegil;
    private readonly Color _seciliDegilYazi;
    private readonly Color _cizgi;
    private VirdTuru _tur;
    /// <summary>
    /// True while OnAppearing writes the stored amount, so Miktar_TextChanged ignores that write.
    /// The clamp then runs in TurGorunumunuUygula, after the flag is cleared.
    /// </summary>
    private bool _yukleniyor;

    public VirdAyarSayfasi(KuranIlerlemeServisi servis, VakitBildirimServisi bildirim)
    {
        InitializeComponent();
        _servis = servis;
        _bildirim = bildirim;
        _secili = (Color)Application.Current!.Resources["BrandGold"];
        _seciliYazi = (Color)Application.Current.Resources["BrandNavy"];
        _seciliDegil = (Color)Application.Current.Resources["BrandNavy"];
        _seciliDegilYazi = (Color)Application.Current.Resources["BrandGoldLight"];
        _cizgi = (Color)Application.Current.Resources["BrandBorder"];
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _yukleniyor = true;
        var mevcut = _servis.Hedef;
        // With no saved goal, the page starts at 5 of the page unit.
        _tur = mevcut?.Tur ?? VirdTuru.Sayfa;
        MiktarKutusu.Text = (mevcut?.Miktar ?? 5).ToString(CultureInfo.InvariantCulture);
        var hatirlatma = _servis.HatirlatmaAyari;
        HatirlatmaAnahtari.IsToggled = hatirlatma.Acik;
        SaatSecici.Time = hatirlatma.Saat.ToTimeSpan();
        HedefiKaldir.IsVisible = mevcut is not null;
        _yukleniyor = false;
        TurGorunumunuUygula();
        HatirlatmaGorunumunuUygula();
    }

    private void TurGorunumunuUygula()
    {
        foreach (var (button, tur) in new[]
                     { (TurSayfa, VirdTuru.Sayfa), (TurAyet, VirdTuru.Ayet), (TurCuz, VirdTuru.Cuz) })
        {
            var secili = tur == _tur;
            button.BackgroundColor = secili ? _secili : _seciliDegil;
            button.TextColor = secili ? _seciliYazi : _seciliDegilYazi;
            button.BorderColor = secili ? _secili : _cizgi;
            button.FontAttributes = secili ? FontAttributes.Bold : FontAttributes.None;
            // Screen readers hear which unit is selected, which the colours alone would not tell
            // them.
            SemanticProperties.SetDescription(button, $"{button.Text} hedefi" + (secili ? ", seçili" : ""));
        }

        var enCok = KuranIlerlemeServisi.EnCokMiktar(_tur);
        MiktarAciklama.Text = $"günde 1–{enCok} {VirdHatirlatmaPlani.Birim(_tur)}";
        // Switching units can leave an amount above the new unit's limit, and this pulls it down
        // to EnCokMiktar. A box that cannot be parsed becomes 1.
        Miktar = Math.Clamp(Miktar, 1, enCok);
    }

    private void HatirlatmaGorunumunuUygula()
    {
        SaatSatiri.IsVisible = HatirlatmaAnahtari.IsToggled;
        HatirlatmaNot.Text = HatirlatmaAnahtari.IsToggled
            ? "Hedef tamamsa bildirim gitmez."
            : "Kapalı";
    }

    private int Miktar
    {
        // Empty or non-numeric text reads as 1, so the step buttons and saving always work from a
        // number.
        get => int.TryParse(MiktarKutusu.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var deger)
            ? deger
            : 1;
        set => MiktarKutusu.Text = value.ToString(CultureInfo.InvariantCulture);
    }

    private void Tur_Clicked(object? sender, EventArgs e)
    {
        _tur = sender == TurAyet ? VirdTuru.Ayet : sender == TurCuz ? VirdTuru.Cuz : VirdTuru.Sayfa;
        TurGorunumunuUygula();
    }

    private void Azalt_Clicked(object? sender, EventArgs e) =>
        Miktar = Math.Clamp(Miktar - 1, 1, KuranIlerlemeServisi.EnCokMiktar(_tur));

    private void Arttir_Clicked(object? sender, EventArgs e) =>
        Miktar = Math.Clamp(Miktar + 1, 1, KuranIlerlemeServisi.EnCokMiktar(_tur));

    private void Miktar_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // An empty box is left as it is, so the user can clear it while typing.
        if (_yukleniyor || string.IsNullOrEmpty(e.NewTextValue)) return;
        // NumberStyles.None rejects signs and spaces, so typing "-3" restores the previous text.
        // "0" parses and is clamped up to 1.
        if (!int.TryParse(e.NewTextValue, NumberStyles.None, CultureInfo.InvariantCulture, out var deger))
        {
            MiktarKutusu.Text = e.OldTextValue ?? "1";
            return;
        }

        var sinirli = Math.Clamp(deger, 1, KuranIlerlemeServisi.EnCokMiktar(_tur));
        if (sinirli != deger) Miktar = sinirli;
    }

    private void Hatirlatma_Toggled(object? sender, ToggledEventArgs e) =>
        HatirlatmaGorunumunuUygula();

    private async void Kaydet_Clicked(object? sender, EventArgs e)
    {
        // Uses 21:00 when the picker holds no time.
        var saat = TimeOnly.FromTimeSpan(SaatSecici.Time ?? TimeSpan.FromHours(21));
        var acik = HatirlatmaAnahtari.IsToggled;
        // Permission is requested only when the reminder is on. A refusal turns the switch off and
        // saves the reminder as off.
        if (acik && !await _bildirim.IzinIsteAsync())
        {
            acik = false;
            HatirlatmaAnahtari.IsToggled = false;
            Durum.Text = "Bildirim izni verilmedi; hatırlatma kapalı kaydedildi.";
        }

        _servis.HatirlatmaAyarla(acik, saat);
        _servis.HedefAyarla(new VirdHedefi(_tur, Math.Max(1, Miktar)));
        await Shell.Current.GoToAsync("..");
    }

    private async void HedefiKaldir_Clicked(object? sender, EventArgs e)
    {
        _servis.HedefAyarla(null);
        await Shell.Current.GoToAsync("..");
    }
}
