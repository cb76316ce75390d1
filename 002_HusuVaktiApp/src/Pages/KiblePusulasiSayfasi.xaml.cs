/*
 * Shows the Kaaba bearing for the saved location and turns an arrow toward it. Each OnAppearing
 * recomputes the bearing and starts the compass, each reading rotates the arrow by bearing minus
 * heading and updates the status, and OnDisappearing stops the sensor. With no location, only a
 * pick-location prompt shows.
 */
using HusuVakti.App.Services;
using HusuVakti.Core.Kible;

namespace HusuVakti.App.Pages;

public partial class KiblePusulasiSayfasi : ContentPage
{
    private readonly KonumDeposu _konumDeposu;
    private double _kibleBearing;
    /// <summary>
    /// Tells OnDisappearing that the compass must be stopped and the handler detached.
    /// </summary>
    private bool _aktif;

    public KiblePusulasiSayfasi(KonumDeposu konumDeposu)
    {
        InitializeComponent();
        _konumDeposu = konumDeposu;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        var konum = _konumDeposu.Getir();
        if (konum == null)
        {
            KonumYokPanel.IsVisible = true;
            PusulaPanel.IsVisible = false;
            DereceEtiketi.IsVisible = false;
            return;
        }

        KonumYokPanel.IsVisible = false;
        PusulaPanel.IsVisible = true;
        DereceEtiketi.IsVisible = true;
        _kibleBearing = KibleHesaplayici.Bearing(konum.Lat, konum.Lon);
        DereceEtiketi.Text = $"Kâbe yönü: {_kibleBearing:0}° (kuzeyden)";
        // Until a reading arrives, or with no sensor, the arrow shows the bearing as if the
        // phone's top pointed north.
        KibleOku.Rotation = _kibleBearing;

        if (Compass.Default.IsSupported)
        {
            if (!Compass.Default.IsMonitoring)
            {
                Compass.Default.ReadingChanged += PusulaDegisti;
                // The second argument turns on the low-pass filter so the heading jitters less.
                Compass.Default.Start(SensorSpeed.UI, true);
            }
            _aktif = true;
            DurumEtiketi.Text = "Telefonu çevir…";
        }
        else
        {
            DurumEtiketi.Text = "Bu cihazda pusula sensörü yok — ok yalnızca Kâbe açısını gösterir.";
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        if (_aktif)
        {
            Compass.Default.Stop();
            Compass.Default.ReadingChanged -= PusulaDegisti;
            _aktif = false;
        }
    }

    private void PusulaDegisti(object? sender, CompassChangedEventArgs e)
    {
        double heading = e.Reading.HeadingMagneticNorth;
        double fark = _kibleBearing - heading;
        KibleOku.Rotation = fark;
        // C# % keeps the dividend's sign, hence the +360, and the fold below gives the 0–180 gap;
        // e.g. bearing 150, heading 200: fark -50, norm 310, then 50.
        double norm = ((fark % 360) + 360) % 360;
        if (norm > 180) norm = 360 - norm;

        // Within 8° either way counts as facing the Kaaba.
        if (norm < 8)
        {
            DurumEtiketi.Text = "✓ Kıbleye dönüksün";
            DurumEtiketi.TextColor = (Color)Application.Current!.Resources["BrandGoldLight"];
        }
        else
        {
            DurumEtiketi.Text = "Telefonu çevir…";
            DurumEtiketi.TextColor = (Color)Application.Current!.Resources["BrandMuted"];
        }
    }

    private async void KonumSec_Clicked(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("konum-arama");
    }
}
