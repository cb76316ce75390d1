/*
 * Builds the app's navigation shell: the XAML supplies the home page as the only tab, and the
 * constructor maps route names to page types for pages reached by navigation.
 */
namespace HusuVakti.App;

public partial class AppShell : Microsoft.Maui.Controls.Shell
{
    public AppShell()
    {
        // InitializeComponent must run first, because it creates the ShellContent for MainPage
        // declared in AppShell.xaml.
        InitializeComponent();

        // Routing is static, so these string keys are app-wide; navigating to a key such as
        // "kuran" creates a new instance of the mapped page type, and a mistyped key in a caller
        // will not resolve.
        Microsoft.Maui.Controls.Routing.RegisterRoute("konum-arama", typeof(HusuVakti.App.Pages.KonumAramaSayfasi));
        Microsoft.Maui.Controls.Routing.RegisterRoute("hakkinda", typeof(HusuVakti.App.Pages.HakkindaSayfasi));
        Microsoft.Maui.Controls.Routing.RegisterRoute("kuran", typeof(HusuVakti.App.Pages.KuranOkuyucuSayfasi));
        Microsoft.Maui.Controls.Routing.RegisterRoute("hadis", typeof(HusuVakti.App.Pages.HadisSayfasi));
        Microsoft.Maui.Controls.Routing.RegisterRoute("kible", typeof(HusuVakti.App.Pages.KiblePusulasiSayfasi));
        Microsoft.Maui.Controls.Routing.RegisterRoute("vird-ayar", typeof(HusuVakti.App.Pages.VirdAyarSayfasi));
        Microsoft.Maui.Controls.Routing.RegisterRoute("ses-indir", typeof(HusuVakti.App.Pages.SesIndirmeSayfasi));
        Microsoft.Maui.Controls.Routing.RegisterRoute("hatirlatici-ayar", typeof(HusuVakti.App.Pages.HatirlaticiAyarSayfasi));
        Microsoft.Maui.Controls.Routing.RegisterRoute("zikirler", typeof(HusuVakti.App.Pages.ZikirListesiSayfasi));
        Microsoft.Maui.Controls.Routing.RegisterRoute("zikir-sayac", typeof(HusuVakti.App.Pages.ZikirSayacSayfasi));
        Microsoft.Maui.Controls.Routing.RegisterRoute("kaza", typeof(HusuVakti.App.Pages.KazaSayfasi));
        Microsoft.Maui.Controls.Routing.RegisterRoute("kuran-takip", typeof(HusuVakti.App.Pages.TakipSayfasi));
        Microsoft.Maui.Controls.Routing.RegisterRoute("dini-gunler", typeof(HusuVakti.App.Pages.DiniGunlerSayfasi));
    }
}
