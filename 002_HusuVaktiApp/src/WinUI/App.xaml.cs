/*
 * Windows application class that logs every unhandled XAML exception and marks it handled until
 * too many arrive within one time window. The count and the window start reset together when the
 * window expires.
 */
using HusuVakti.App.Services;
using Microsoft.UI.Xaml;

namespace HusuVakti.App.WinUI;

/// <summary>
/// Windows uygulama sınıfı. Yakalanmamış XAML istisnalarını günlüğe yazar ve
/// işlenmiş sayar; kısa sürede çok sayıda istisna gelirse döngü şüphesiyle
/// çökmeye izin verir.
/// </summary>
public partial class App
{
    /// <summary>Pencere başına tavan — bir döngü günlüğü doldurmasın.</summary>
    private const int TekrarTavani = 20;

    /// <summary>Aynı pencerede sayılanlar; pencere geçince sıfırlanır.</summary>
    private static readonly TimeSpan TekrarPenceresi = TimeSpan.FromSeconds(60);

    private int _yakalananSayisi;

    private DateTime _pencereBaslangici = DateTime.UtcNow;

    public App()
    {
        InitializeComponent();

        UnhandledException += XamlIstisnasi;
    }

    private void XamlIstisnasi(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        Gunluk.Hata("xaml-yakalanmamis", e.Exception, e.Message);

        DateTime simdi = DateTime.UtcNow;
        // The window is fixed, not sliding: it restarts only when an exception arrives more than
        // 60 seconds after the current start.
        if (simdi - _pencereBaslangici > TekrarPenceresi)
        {
            _pencereBaslangici = simdi;
            _yakalananSayisi = 0;
        }

        // The first 20 exceptions in a window are marked handled. The 21st and later ones are
        // logged, warned about and left unhandled.
        if (++_yakalananSayisi > TekrarTavani)
        {
            Gunluk.Uyari("xaml-yakalanmamis", $"{TekrarPenceresi.TotalSeconds:F0} sn içinde {TekrarTavani}+ istisna — " +
                                              "döngü şüphesi, çökmeye izin veriliyor.");
            return;
        }

        e.Handled = true;
    }

    protected override Microsoft.Maui.Hosting.MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
