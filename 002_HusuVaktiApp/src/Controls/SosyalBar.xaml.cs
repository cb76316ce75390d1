/*
 * Builds a centred row of tappable social media icons once, when the control is constructed. For
 * each link with a non-blank URL and a known platform key, it turns the stored path string into a
 * gold-filled vector shape. Each shape sits inside a larger transparent tap area that carries the
 * link's accessibility label and opens the link in the system browser when tapped. The row is
 * filled only at construction, so later changes to the link list do not show in an existing bar.
 */
using System.Collections.Generic;
using HusuVakti.App.Config;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace HusuVakti.App.Controls;

/// <summary>
/// Ana sayfa ve diğerleri alanındaki sosyal medya ikon çubuğu.
/// Platform ikonu yalnız belirtilmiş profil adresi varsa gösterilir; boş
/// adresli platformlar renderlanmaz.
/// </summary>
public partial class SosyalBar : ContentView
{
    /// <summary>
    /// Her platform için marka ikonu vektör yolu (24 birimlik koordinat alanı).
    /// Tüm ikonlar BrandGold ile boyanır.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> IkonYolVerileri =
        new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            // YouTube şekli (vektör kurgu, birebir resmî logo değildir)
            ["YouTube"] =
                "M3.5,5 H20.5 A3,3 0 0 1 23.5,8 V16 A3,3 0 0 1 20.5,19 H3.5 " +
                "A3,3 0 0 1 0.5,16 V8 A3,3 0 0 1 3.5,5 Z M9.5,8.6 L16.4,12 L9.5,15.4 Z",
            // Instagram şekli (dış çerçeve + orta yuvarlak + nokta)
            ["Instagram"] =
                "M7,1.5 H17 A5.5,5.5 0 0 1 22.5,7 V17 A5.5,5.5 0 0 1 17,22.5 H7 " +
                "A5.5,5.5 0 0 1 1.5,17 V7 A5.5,5.5 0 0 1 7,1.5 Z " +
                "M7,3.6 H17 A3.4,3.4 0 0 1 20.4,7 V17 A3.4,3.4 0 0 1 17,20.4 H7 " +
                "A3.4,3.4 0 0 1 3.6,17 V7 A3.4,3.4 0 0 1 7,3.6 Z " +
                "M12,6.7 A5.3,5.3 0 1 1 11.999,6.7 Z M12,8.9 A3.1,3.1 0 1 1 11.999,8.9 Z " +
                "M18.2,4.4 A1.4,1.4 0 1 1 18.199,4.4 Z",
            // Facebook 'f' şekli
            ["Facebook"] =
                "M14,21.5 V13.6 H16.7 L17.2,10.4 H14 V8.5 C14,7.6 14.35,6.9 15.7,6.9 H17.3 " +
                "V4.1 C16.95,4.05 15.9,3.95 14.8,3.95 C12.4,3.95 10.7,5.4 10.7,8.1 V10.4 H8 V13.6 H10.7 V21.5 Z",
        };

    public SosyalBar()
    {
        InitializeComponent();
        // Must run after InitializeComponent, which creates IkonAlani; called earlier it would
        // throw on the null panel.
        IkonlariKur();
    }

    private void IkonlariKur()
    {
        // Indexing the resources directly throws if BrandGold is not defined, so the resource must
        // be loaded before any SosyalBar is created.
        var altin = (Color)Application.Current!.Resources["BrandGold"];
        var geometriDonusturucu = new PathGeometryConverter();

        foreach (var baglanti in SosyalBaglantilar.Gorunenler)
        {
            // Links whose platform has no path entry are skipped. A platform needs both a
            // non-blank URL and an entry here to appear.
            if (!IkonYolVerileri.TryGetValue(baglanti.Platform, out var yol))
            {
                continue;
            }

            var path = new Microsoft.Maui.Controls.Shapes.Path
            {
                Data = (Geometry)geometriDonusturucu.ConvertFromInvariantString(yol),
                Fill = new SolidColorBrush(altin),
                Aspect = Stretch.Uniform,
                WidthRequest = 26,
                HeightRequest = 26,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };

            // The 44-unit border is a larger tap target around the 26-unit icon, and nothing of it
            // is drawn.
            var dokunmaAlani = new Border
            {
                WidthRequest = 44,
                HeightRequest = 44,
                BackgroundColor = Colors.Transparent, // dokunma alanı; yalnız ikon görünür
                StrokeThickness = 0,
                Padding = 0,
                Content = path,
            };
            // The labels go on the border because the border receives the tap, so screen readers
            // announce the element that acts.
            SemanticProperties.SetDescription(dokunmaAlani, baglanti.ErisilebilirlikEtiketi);
            AutomationProperties.SetName(dokunmaAlani, baglanti.ErisilebilirlikEtiketi);

            var url = baglanti.Url;
            var dokun = new TapGestureRecognizer();
            dokun.Tapped += async (_, _) =>
            {
                try
                {
                    // If the URL is malformed, the Uri constructor throws inside the try, so it is
                    // ignored the same way as a failed launch.
                    await Launcher.Default.OpenAsync(new System.Uri(url));
                }
                catch
                {
                    // Tarayıcı açılamazsa sessizce geç — kullanıcı dener ve geri döner
                }
            };
            dokunmaAlani.GestureRecognizers.Add(dokun);

            IkonAlani.Children.Add(dokunmaAlani);
        }
    }
}
