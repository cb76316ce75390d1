/*
 * Handles a verse's play button and defines the row models the reader list binds to. A tap takes
 * the AyetSatiri from the button's binding context, awaits the one-time notification permission
 * request, then asks the player to recite that surah and verse. Each AyetSatiri holds its verse
 * text plus display state, and raises PropertyChanged for every visible change, including computed
 * icons and visibility flags. Visibility is set from a GorunumTercihi through TercihUygula or
 * EzberGizliAyarla.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using HusuVakti.App.Services;
using HusuVakti.Core.Kuran;
using Microsoft.Maui.Controls;

namespace HusuVakti.App.Pages;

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

/// <summary>Kur'an sekmesindeki sure/cüz arama satırı.</summary>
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
