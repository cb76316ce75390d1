/*
 * Code-behind for the location picker. It shares the injected view model with the XAML bindings
 * and offers two ways to choose a location. A tapped search result goes to the view model's Sec.
 * The GPS button gets permission, then reads a fix, passes the coordinates to SecGpsAsync and
 * navigates back. Every failure shows an alert and leaves the user on the page.
 */
using HusuVakti.App.ViewModels;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices.Sensors;

namespace HusuVakti.App.Pages;

public partial class KonumAramaSayfasi : ContentPage
{
    private readonly KonumAramaViewModel _viewModel;

    public KonumAramaSayfasi(KonumAramaViewModel viewModel)
    {
        InitializeComponent();
        // The same instance serves as the binding source and as the handlers' field, so both act
        // on one shared state.
        BindingContext = _viewModel = viewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        AramaKutusu.Focus();
    }

    private async void SonucSecildi(object sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not Models.KonumSonucu sonuc) return;
        _viewModel.Sec(sonuc);
        // Clearing the selection lets the same row be tapped again. The resulting empty-selection
        // event is stopped by the pattern check above.
        SonucListesi.SelectedItem = null;
        await Shell.Current.GoToAsync("..");
    }

    private async void GpsKonum_Clicked(object sender, EventArgs e)
    {
        try
        {
            // Disabling the button blocks overlapping requests. The finally block restores it on
            // every path, early returns included.
            GpsButon.IsEnabled = false;
            GpsButon.Text = "📍  Konum alınıyor…";

#if ANDROID || IOS || MACCATALYST || WINDOWS || TIZEN
            var izin = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            if (izin != PermissionStatus.Granted)
            {
                await DisplayAlert("Konum izni gerekli",
                    "Konumunu otomatik kullanabilmek için konum iznine ihtiyaç var. Ayarlardan izin verebilir ya da şehir araması yapabilirsin.", "Tamam");
                return;
            }
#endif

            var konum = await Geolocation.Default.GetLocationAsync(
                new GeolocationRequest(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(15)));
            // Canlı konum alınamazsa son bilinen konuma düş; il/ilçe çözümü için kaba konum yeterli.
            konum ??= await Geolocation.Default.GetLastKnownLocationAsync();
            if (konum is null)
            {
                await DisplayAlert("Konum bulunamadı",
                    "Konum alınamadı. GPS'in açık olduğundan emin ol veya şehir araması yap.", "Tamam");
                return;
            }

            GpsButon.Text = "📍  Konum çözülüyor…";
            // Navigation waits for this call, so if it throws, the catch shows an alert and the
            // page stays open.
            await _viewModel.SecGpsAsync(konum.Latitude, konum.Longitude);
            await Shell.Current.GoToAsync("..");
        }
        catch (FeatureNotEnabledException)
        {
            await DisplayAlert("Konum servisi kapalı", "Cihazının konum servisi kapalı. Lütfen aç veya şehir araması yap.", "Tamam");
        }
        catch (Exception)
        {
            await DisplayAlert("Konum hatası", "Konum alınırken bir sorun oluştu. Şehir araması yapabilirsin.", "Tamam");
        }
        finally
        {
            GpsButon.IsEnabled = true;
            GpsButon.Text = "📍  Konumumu Kullan";
        }
    }
}
