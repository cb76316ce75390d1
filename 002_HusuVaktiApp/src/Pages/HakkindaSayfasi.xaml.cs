/*
 * Builds the about page: it shows the app version, keeps the background and notification switches
 * in step with their stored settings, and fills the two credit lists with tappable labels. The
 * constructor reads the current settings into the switches after InitializeComponent. The switch
 * handlers then write changes back to ArkaplanAyarlari and the notification service. Turning
 * notifications on first needs permission, then starts or stops the persistent notice. Each credit
 * label opens its URL through Launcher when tapped.
 */
using System;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using HusuVakti.App.Controls;
using HusuVakti.App.Services;
using Label = Microsoft.Maui.Controls.Label;

namespace HusuVakti.App.Pages;

public partial class HakkindaSayfasi : ContentPage
{
    /// <summary>
    /// Injected service that both asks for notification permission and holds the on/off setting
    /// read by the constructor and written by the toggle handler.
    /// </summary>
    private readonly VakitBildirimServisi _bildirimServisi;

    public HakkindaSayfasi(VakitBildirimServisi bildirimServisi)
    {
        InitializeComponent();
        _bildirimServisi = bildirimServisi;
        // Replaces the XAML placeholder "Sürüm —" with the running app's version string.
        SurumEtiketi.Text = "Sürüm " + AppInfo.Current.VersionString;
        ArkaplanAnahtari.IsToggled = ArkaplanAyarlari.Acik;
        // InitializeComponent has already attached the Toggled handlers, so a stored true here
        // raises BildirimAnahtari_Toggled. That runs the permission and start path when the page
        // is created.
        BildirimAnahtari.IsToggled = _bildirimServisi.Acik;
        IcerikKaynaklariniDoldur();
        GorselKaynaklariniDoldur();
    }

    private async void Hatirlaticilar_Clicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("hatirlatici-ayar");
    }

    private async void BildirimAnahtari_Toggled(object sender, ToggledEventArgs e)
    {
        // Because of short-circuiting, permission is only requested when switching on; switching
        // off skips straight to saving and stopping.
        if (e.Value && !await _bildirimServisi.IzinIsteAsync())
        {
            // Setting the switch back to false raises Toggled again with e.Value false. That
            // nested call saves Acik as false and calls KaliciBildirim.Durdur.
            BildirimAnahtari.IsToggled = false;
            await DisplayAlert(
                "Bildirim izni gerekli",
                "Vakit bildirimleri için bildirim iznine ihtiyaç var. Telefon ayarlarından izin verebilirsin.",
                "Tamam");
            // Leaves without saving true, so a refused permission never stores notifications as
            // on.
            return;
        }
        // The setting is saved before the persistent notice is started or stopped.
        _bildirimServisi.Acik = e.Value;

        if (e.Value)
            KaliciBildirim.Baslat();
        else
            KaliciBildirim.Durdur();
    }

    private void IcerikKaynaklariniDoldur()
    {
        // Throws if the resource is missing or is not a Color.
        var tint = (Color)Application.Current!.Resources["BrandGoldLight"];
        foreach (var (ad, altBilgi, url) in IcerikKaynaklari)
        {
            var label = new Label
            {
                Text = $"{ad} — {altBilgi} ↗",
                TextColor = tint,
                FontSize = 11,
                HorizontalTextAlignment = TextAlignment.Center,
                Padding = new Thickness(0, 8),
                MinimumHeightRequest = 44,
            };
            SemanticProperties.SetDescription(label, $"{ad} kaynağını tarayıcıda aç");
            var dokunma = new TapGestureRecognizer();
            dokunma.Tapped += async (_, _) =>
            {
                // Any failure to open the link is swallowed, so a tap never crashes the page.
                try { await Launcher.OpenAsync(url); }
                catch { /* bağlantı açılamadı — metindeki bilgi yerinde kalıyor */ }
            };
            label.GestureRecognizers.Add(dokunma);
            IcerikKaynakListesi.Children.Add(label);
        }
    }

    private void ArkaplanAnahtari_Toggled(object sender, ToggledEventArgs e) =>
        ArkaplanAyarlari.Acik = e.Value;

    private void GorselKaynaklariniDoldur()
    {
        var tint = (Color)Application.Current!.Resources["BrandGoldLight"];
        foreach (var (ad, yazar, lisans, url) in GorselKaynaklari)
        {
            var label = new Label
            {
                Text = $"{ad} — {yazar}, {lisans}; düzenlenmiştir ↗",
                TextColor = tint,
                FontSize = 11,
                HorizontalTextAlignment = TextAlignment.Center,
                Padding = new Thickness(0, 8),
                MinimumHeightRequest = 44,
            };
            SemanticProperties.SetDescription(label, $"{ad} görsel kaynağını tarayıcıda aç");
            var dokunma = new TapGestureRecognizer();
            dokunma.Tapped += async (_, _) =>
            {
                try { await Launcher.OpenAsync(url); }
                catch { /* bağlantı açılamadı — metindeki bilgi yerinde kalıyor */ }
            };
            label.GestureRecognizers.Add(dokunma);
            GorselKaynakListesi.Children.Add(label);
        }
    }

    /// <summary>
    /// Fields are name, author, license and page URL. The array order is the on-screen order.
    /// </summary>
    private static readonly (string Ad, string Yazar, string Lisans, string Url)[] GorselKaynaklari =
    [
        ("Kâbe / Mescid-i Harâm (havadan)", "GorselYazari1", "CC0", "https://commons.wikimedia.org/wiki/File:Masjidul-HaramAerialView_(cropped).jpg"),
        ("Mescid-i Nebevî / Yeşil Kubbe", "GorselYazari2", "CC BY-SA 4.0", "https://commons.wikimedia.org/wiki/File:Green_Dome_of_Madinah.jpg"),
        ("Mescid-i Aksâ / Kubbet-üs-Sahra", "GorselYazari3", "CC BY-SA 4.0", "https://commons.wikimedia.org/wiki/File:Jerusalem-2013(2)-Temple_Mount-Dome_of_the_Rock_(SE_exposure).jpg"),
        ("Arafat / Cebel-i Rahme", "GorselYazari4", "CC BY-SA 4.0", "https://commons.wikimedia.org/wiki/File:Mount_Arafat3.jpg"),
        ("Kâbe / Mescid-i Harâm (gurup)", "GorselYazari1", "CC0", "https://commons.wikimedia.org/wiki/File:Maghrib_Prayer_in_Masjid_Al-Haram.jpg"),
        ("Mescid-i Nebevî (gece)", "GorselYazari5", "CC BY-SA 4.0", "https://commons.wikimedia.org/wiki/File:Nabawi_at_night_(2024).jpg"),
    ];

    /// <summary>
    /// Fields are name, source or license text, and URL; two entries share the same URL.
    /// </summary>
    private static readonly (string Ad, string AltBilgi, string Url)[] IcerikKaynaklari =
    [
        ("Kur'an-ı Kerîm metni", "Tanzil.net, CC BY 3.0", "https://tanzil.net"),
        ("Meâl: Elmalılı Hamdi Yazır (orijinal)", "kamu malı", "https://tanzil.net"),
        ("Okunuş (transkripsiyon)", "Açık Kuran — acikkuran.com, CC BY-NC-SA 4.0", "https://acikkuran.com"),
        ("Hadis, dua ve zikirler", "HadeethEnc.com (atıf şartıyla)", "https://hadeethenc.com"),
        ("Arapça yazı tipi: Amiri", "SIL Open Font License (OFL)", "https://github.com/aliftype/amiri"),
    ];
}
