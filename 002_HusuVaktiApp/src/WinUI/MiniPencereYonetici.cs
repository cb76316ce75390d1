/*
 * Manages one floating mini window, tracked apart from the main window, through shared static
 * state. AcVeyaOneGetir creates it on the main thread. Once MAUI raises Created, PlatformKur takes
 * the WinUI window and its AppWindow, applies the size, saved position and acrylic backdrop, and
 * wires a debounce timer. Each user move restarts that timer; when it fires, the window snaps to
 * nearby work-area edges and its position is written to Preferences. Sizes are kept in
 * device-independent units and converted to physical pixels with the window's DPI. Moves and
 * resizes the code makes itself set _konumAyarliyorum, so they do not restart the timer.
 */
using System.Runtime.InteropServices;
using H.NotifyIcon;
using HusuVakti.App.Pages;
using HusuVakti.Core.Ui;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace HusuVakti.App.WinUI;

/// <summary>
/// Mini pencere — ekranda serbest bir küçük pencere (bir widget, "her zaman üstte"
/// toggle'lı). MAUI'de <b>ikinci pencere</b> olarak MiniSayfa'yla açılır ve
/// ana pencereden <b>ayrı yönetilir</b>.
///
/// Büyütme ve yeniden boyutlandırma kapalı; kapatma → sadece gizle.
/// Ultra kompakt mod (92 dip) Preferences'ta kalır.
/// </summary>
public static class MiniPencereYonetici
{
    private const int TamGenislik = 320; // dip
    private const int TamYukseklik = 700; // dip
    private const int UltraYukseklik = 92; // dip
    private const int SnapEsigiDip = 20; // kenara yapışma eşiği
    private const string AnahtarX = "mini.x";
    private const string AnahtarY = "mini.y";
    private const string AnahtarUstte = "mini.hepUstte";
    private const string AnahtarUltra = "mini.ultra";
    private const string AnahtarOpaklik = "mini.opaklik";
    private const string AnahtarGorunum = "gorunum.aktif";
    private const string GorunumAna = "ana";
    private const string GorunumMini = "mini";

    public const int OpaklikMin = 50;  // yalnız blur
    public const int OpaklikMax = 100; // tam üst-tonlu opak

    private static Microsoft.Maui.Controls.Window? _mauiPencere;
    private static MiniSayfa? _sayfa;
    private static Microsoft.UI.Xaml.Window? _platformPencere;
    private static AppWindow? _appWindow;
    private static OverlappedPresenter? _sunucu;
    private static Microsoft.UI.Dispatching.DispatcherQueueTimer? _snapGeciktirici;
    private static bool _konumAyarliyorum; // kendi Move/Resize'larımız snap döngüsü üretmesin
    /// <summary>
    /// Mirrors the saved ultra preference; it is loaded in Olustur and flipped by UltraDegistir.
    /// </summary>
    private static bool _ultra;
    private static MiniAcrylicZemin? _acrylic;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    /// <summary>Pencerenin DPI değeri (96 = %100 ölçek).</summary>
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hWnd);

    /// <summary>Her zaman üstte durumu (tepsi toggle'ı okur/yazar).</summary>
    public static bool HepUstte
    {
        // Before the window exists there is no presenter, so the saved preference (default on) is
        // reported. The setter persists the value in both cases, so PlatformKur picks it up later.
        get => _sunucu?.IsAlwaysOnTop ?? Microsoft.Maui.Storage.Preferences.Get(AnahtarUstte, true);
        set
        {
            if (_sunucu is not null) _sunucu.IsAlwaysOnTop = value;
            Microsoft.Maui.Storage.Preferences.Set(AnahtarUstte, value);
        }
    }

    public static void GorunumuMiniKaydet()
        => Microsoft.Maui.Storage.Preferences.Set(AnahtarGorunum, GorunumMini);

    public static void GorunumuAnaKaydet()
        => Microsoft.Maui.Storage.Preferences.Set(AnahtarGorunum, GorunumAna);

    /// <summary>
    /// Defaults to the main view, so a first run with no saved value returns false.
    /// </summary>
    public static bool BaslangictaMiniMi()
        => Microsoft.Maui.Storage.Preferences.Get(AnahtarGorunum, GorunumAna) == GorunumMini;

    /// <summary>
    /// Mini pencereyi aç ya da öne getir. Yoksa yaratır.
    /// </summary>
    public static void AcVeyaOneGetir()
        => Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
        {
            // A null MAUI window means the window was never created. Closing only hides it, so
            // after the first creation this always brings the existing window forward.
            if (_mauiPencere is null)
            {
                Olustur();
            }
            else
            {
                OneGetir();
            }
        });

    /// <summary>Mini görünümünü gizle (tepside kalır).</summary>
    public static void Gizle()
        => _platformPencere?.DispatcherQueue.TryEnqueue(() => _platformPencere.Hide(false));

    // ── Opaklık ────────────────────────────────────────────────
    /// <summary>Mini pencere opaklık yüzdesi (50–100). Preferences'ta kalıcı.</summary>
    public static int Opaklik
        => Math.Clamp(
            Microsoft.Maui.Storage.Preferences.Get(AnahtarOpaklik, OpaklikMax),
            OpaklikMin,
            OpaklikMax);

    /// <summary>Opaklığı ayarla, kaydet ve anında uygula.</summary>
    public static void OpaklikAyarla(int yuzde)
    {
        // Clamped before saving, so an out-of-range request stores the nearest bound; for example,
        // 30 becomes 50.
        yuzde = Math.Clamp(yuzde, OpaklikMin, OpaklikMax);
        Microsoft.Maui.Storage.Preferences.Set(AnahtarOpaklik, yuzde);
        OpakligiUygula();
    }

    /// <summary>
    /// Arkadaki masaüstünün yansımalı görünmesini sağlayan saydam zemin — sistem
    /// <c>DesktopAcrylicController</c> destekleniyorsa kurulur.
    /// </summary>
    private static void AcrylicKur()
    {
        // Without support, the window keeps its normal background and the page is never made
        // transparent.
        if (_platformPencere is null || !DesktopAcrylicController.IsSupported())
        {
            return;
        }

        _acrylic = new MiniAcrylicZemin();
        _platformPencere.SystemBackdrop = _acrylic;
        _sayfa?.ZeminiSaydamYap();
        OpakligiUygula();
    }

    /// <summary>
    /// Does nothing until AcrylicKur has installed the backdrop; values read through Opaklik are
    /// already within 50–100.
    /// </summary>
    private static void OpakligiUygula() => _acrylic?.OpaklikUygula(Opaklik);

    /// <summary>Ultra kompakt modu aç/kapat, boyutu ve konumu güncelle.</summary>
    public static void UltraDegistir()
    {
        // Ignored until PlatformKur has run, so the mode and its preference change only for a live
        // window.
        if (_appWindow is null || _platformPencere is null)
        {
            return;
        }

        _ultra = !_ultra;
        Microsoft.Maui.Storage.Preferences.Set(AnahtarUltra, _ultra);
        _sayfa?.UltraModUygula(_ultra);
        BoyutuUygula();
        // Resizing changes the window height, so snapping re-clamps the window into the work area
        // and saves the resulting position.
        SnapVeKaydet();
    }

    private static void Olustur()
    {
        // Read before the window opens so that PlatformKur can apply the matching page layout and
        // height.
        _ultra = Microsoft.Maui.Storage.Preferences.Get(AnahtarUltra, false);

        // MiniSayfa DI'dan.
        _sayfa = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions
            .GetRequiredService<MiniSayfa>(Microsoft.Maui.IPlatformApplication.Current!.Services);

        _mauiPencere = new Microsoft.Maui.Controls.Window(_sayfa)
        {
            Title = "Huşû Vakti — Mini",
            Width = TamGenislik,
            Height = TamYukseklik,
        };
        // Subscribed before OpenWindow so the native setup runs once the platform window exists.
        _mauiPencere.Created += (_, _) => PlatformKur();

        Microsoft.Maui.Controls.Application.Current!.OpenWindow(_mauiPencere);
    }

    private static void PlatformKur()
    {
        // If the handler is not a WinUI window, none of the native setup below runs, and the other
        // methods keep returning early.
        _platformPencere = _mauiPencere?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
        if (_platformPencere is null)
        {
            return;
        }

        _appWindow = AppWindow.GetFromWindowId(
            Microsoft.UI.Win32Interop.GetWindowIdFromWindow(
                WindowNative.GetWindowHandle(_platformPencere)));

        // Her zaman üstte tercihi uygulanır; büyütme ve yeniden boyutlandırma kapalı.
        _sunucu = _appWindow.Presenter as OverlappedPresenter;
        if (_sunucu is not null)
        {
            _sunucu.IsAlwaysOnTop = Microsoft.Maui.Storage.Preferences.Get(AnahtarUstte, true);
            _sunucu.IsMaximizable = false;
            _sunucu.IsResizable = false;
        }

        // Çarpı düğmesi: kapatma yerine pencereyi gizle.
        _appWindow.Closing += (_, e) =>
        {
            // Cancelling keeps the window and all static references alive, so AcVeyaOneGetir can
            // show it again instead of recreating it.
            e.Cancel = true;
            _platformPencere.Hide(false);
        };

        _sayfa?.UltraModUygula(_ultra);
        // Size must be set before KayitliKonumuUygula, because its default position and clamping
        // use the current window size.
        BoyutuUygula();
        KayitliKonumuUygula();
        AcrylicKur();

        // Snap: pencere taşınınca kısa bir gecikmeden sonra kenara yapış ve konumu kaydet.
        _snapGeciktirici = _platformPencere.DispatcherQueue.CreateTimer();
        _snapGeciktirici.Interval = TimeSpan.FromMilliseconds(350);
        _snapGeciktirici.IsRepeating = false;
        _snapGeciktirici.Tick += (_, _) => SnapVeKaydet();
        _appWindow.Changed += (_, e) =>
        {
            // Stop followed by Start debounces the moves: continuous dragging keeps postponing the
            // tick, so snapping happens only 350 ms after the last move.
            if (e.DidPositionChange && !_konumAyarliyorum)
            {
                _snapGeciktirici.Stop();
                _snapGeciktirici.Start();
            }
        };
    }

    /// <summary>
    /// 96 DPI is 100% scale, so 120 DPI gives 1.25 and 144 gives 1.5; with no window yet the scale
    /// is 1.0.
    /// </summary>
    private static double Olcek()
        => _platformPencere is null
            ? 1.0
            : GetDpiForWindow(WindowNative.GetWindowHandle(_platformPencere)) / 96.0;

    private static void BoyutuUygula()
    {
        if (_appWindow is null)
        {
            return;
        }

        var olcek = Olcek();
        var yukseklik = _ultra ? UltraYukseklik : TamYukseklik;
        // The flag marks this resize as the code's own, so a Changed event raised during it does
        // not restart the snap timer.
        _konumAyarliyorum = true;
        // Converts dip to physical pixels, truncating the result; at 1.5 scale the full size is
        // 480×1050 and ultra mode is 480×138.
        _appWindow.Resize(new Windows.Graphics.SizeInt32(
            (int)(TamGenislik * olcek),
            (int)(yukseklik * olcek)));
        _konumAyarliyorum = false;
    }

    /// <summary>
    /// İlk açılış konumu: sağ üst köşe (16 dip payla). Sonraki açılışlarda Preferences'taki
    /// son konum kullanılır ve ekran çalışma alanına kıstırılır.
    /// </summary>
    private static void KayitliKonumuUygula()
    {
        if (_appWindow is null)
        {
            return;
        }

        var alan = CalismaAlani();
        var olcek = Olcek();

        // The default is the top-right corner with a 16 dip margin. For example, in a work area at
        // X 0 and 1920 wide, a 320-pixel window at scale 1 lands at X 1584, Y 16.
        var varsayilanX = alan.X + alan.Width - _appWindow.Size.Width - (int)(16 * olcek);
        var varsayilanY = alan.Y + (int)(16 * olcek);
        var kayitliX = Microsoft.Maui.Storage.Preferences.Get(AnahtarX, varsayilanX);
        var kayitliY = Microsoft.Maui.Storage.Preferences.Get(AnahtarY, varsayilanY);
        // Saved or default coordinates are passed through PencereKonum.Kistir against the current
        // work area before the window is moved.
        var (x, y) = PencereKonum.Kistir(
            kayitliX,
            kayitliY,
            _appWindow.Size.Width,
            _appWindow.Size.Height,
            alan.X,
            alan.Y,
            alan.Width,
            alan.Height);

        _konumAyarliyorum = true;
        _appWindow.Move(new Windows.Graphics.PointInt32(x, y));
        _konumAyarliyorum = false;
    }

    /// <summary>Kenara yakınsa kenara yapıştır, çalışma alanına kıstır, Preferences'a yaz.</summary>
    private static void SnapVeKaydet()
    {
        if (_appWindow is null)
        {
            return;
        }

        var alan = CalismaAlani();
        // The 20 dip threshold is scaled like the size, giving 30 pixels at 1.5 scale.
        var esik = (int)(SnapEsigiDip * Olcek());
        var (x, y) = PencereKonum.SnapVeKistir(
            _appWindow.Position.X,
            _appWindow.Position.Y,
            _appWindow.Size.Width,
            _appWindow.Size.Height,
            alan.X,
            alan.Y,
            alan.Width,
            alan.Height,
            esik);

        // Moves only when snapping or clamping changed the position, with the flag set so this
        // move does not schedule another snap.
        if (x != _appWindow.Position.X || y != _appWindow.Position.Y)
        {
            _konumAyarliyorum = true;
            _appWindow.Move(new Windows.Graphics.PointInt32(x, y));
            _konumAyarliyorum = false;
        }

        // Saved even when unchanged, so the last resting position survives restarts.
        Microsoft.Maui.Storage.Preferences.Set(AnahtarX, x);
        Microsoft.Maui.Storage.Preferences.Set(AnahtarY, y);
    }

    /// <summary>Pencerenin bulunduğu monitörün çalışma alanı (taskbar hariç).</summary>
    private static Windows.Graphics.RectInt32 CalismaAlani()
        => DisplayArea
            .GetFromWindowId(_appWindow!.Id, DisplayAreaFallback.Nearest)
            .WorkArea;

    /// <summary>
    /// Runs on the window's dispatcher. After Show and Activate, SetForegroundWindow is called with
    /// the native handle to raise the window above others.
    /// </summary>
    private static void OneGetir()
        => _platformPencere?.DispatcherQueue.TryEnqueue(() =>
        {
            _platformPencere.Show(true);
            _platformPencere.Activate();
            SetForegroundWindow(WindowNative.GetWindowHandle(_platformPencere));
        });
}
