/*
 * Builds the app's navigation shell: the XAML supplies the home page as the only tab, and the
 * constructor maps route names to page types for pages reached by navigation.
 */
using HusuVakti.App.Pages;
using Microsoft.Maui.Controls;

namespace HusuVakti.App;

public partial class AppShell : Shell
{
    public AppShell()
    {
        // InitializeComponent must run first, because it creates the ShellContent for MainPage
        // declared in AppShell.xaml.
        InitializeComponent();

        // Routing is static, so these string keys are app-wide; navigating to a key such as
        // "kuran" creates a new instance of the mapped page type, and a mistyped key in a caller
        // will not resolve.
        Routing.RegisterRoute("konum-arama", typeof(KonumAramaSayfasi));
        Routing.RegisterRoute("hakkinda", typeof(HakkindaSayfasi));
        Routing.RegisterRoute("kuran", typeof(KuranOkuyucuSayfasi));
        Routing.RegisterRoute("hadis", typeof(HadisSayfasi));
        Routing.RegisterRoute("kible", typeof(KiblePusulasiSayfasi));
        Routing.RegisterRoute("vird-ayar", typeof(VirdAyarSayfasi));
        Routing.RegisterRoute("ses-indir", typeof(SesIndirmeSayfasi));
        Routing.RegisterRoute("hatirlatici-ayar", typeof(HatirlaticiAyarSayfasi));
        Routing.RegisterRoute("zikirler", typeof(ZikirListesiSayfasi));
        Routing.RegisterRoute("zikir-sayac", typeof(ZikirSayacSayfasi));
        Routing.RegisterRoute("kaza", typeof(KazaSayfasi));
        Routing.RegisterRoute("kuran-takip", typeof(TakipSayfasi));
        Routing.RegisterRoute("dini-gunler", typeof(DiniGunlerSayfasi));
    }
}
