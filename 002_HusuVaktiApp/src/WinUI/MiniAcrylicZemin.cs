/*
 * Supplies a system backdrop that shows the desktop behind a window through a dark acrylic effect
 * whose density follows an opacity percentage. The controller exists only while a target is
 * connected: OnTargetConnected builds and attaches it, and OnTargetDisconnected detaches and
 * disposes it. The last requested percentage is kept in a field, so a value set before connection
 * is applied once the controller appears.
 */
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml.Media;

namespace HusuVakti.App.WinUI;

/// <summary>
/// Mini pencereye içerik <b>arkasındaki masaüstünün</b> yansıyarak gelmesini sağlayan
/// saydam zemin. <c>DesktopAcrylicController</c> ile Windows'un "buzlu cam" efekti kullanılır.
///
/// Destek durumu <see cref="MiniPencereYonetici"/> içinde
/// <c>DesktopAcrylicController.IsSupported()</c> ile sorgulanır.
///
/// Opaklık eşlemesi: %50 en saydam (yalnız blur) → %100 üst tonlu opak.
/// </summary>
public sealed class MiniAcrylicZemin : SystemBackdrop
{
    private static readonly Windows.UI.Color Navy =
        Windows.UI.Color.FromArgb(255, 2, 6, 23); // app-bg #020617

    private DesktopAcrylicController? _denetleyici;
    private int _yuzde = 100;

    /// <summary>Opaklık yüzdesi (0–100 arasına kıstırılır); DesktopAcrylicController'a basar.</summary>
    public void OpaklikUygula(int yuzde)
    {
        _yuzde = Math.Clamp(yuzde, 0, 100);
        if (_denetleyici is not null)
        {
            _denetleyici.TintOpacity = _yuzde / 100f;
            // Tint scales linearly, but luminosity rises only above half. For example, 75 gives
            // tint 0.75 and luminosity 0.5, while 50 or less gives luminosity 0 and leaves mostly
            // blur.
            _denetleyici.LuminosityOpacity = Math.Clamp((_yuzde - 50) / 50f, 0f, 1f);
        }
    }

    protected override void OnTargetConnected(
        Microsoft.UI.Composition.ICompositionSupportsSystemBackdrop connectedTarget,
        Microsoft.UI.Xaml.XamlRoot xamlRoot)
    {
        base.OnTargetConnected(connectedTarget, xamlRoot);
        _denetleyici = new DesktopAcrylicController
        {
            TintColor = Navy,
            FallbackColor = Navy,
        };
        _denetleyici.SetSystemBackdropConfiguration(new SystemBackdropConfiguration
        {
            // Mini pencere her zaman koyu temayla çizilir.
            Theme = Microsoft.UI.Composition.SystemBackdrops.SystemBackdropTheme.Dark,
            IsInputActive = true
        });
        _denetleyici.AddSystemBackdropTarget(connectedTarget);
        // Replays the stored percentage, since any earlier OpaklikUygula call found no controller
        // and only updated the field.
        OpaklikUygula(_yuzde);
    }

    protected override void OnTargetDisconnected(
        Microsoft.UI.Composition.ICompositionSupportsSystemBackdrop disconnectedTarget)
    {
        base.OnTargetDisconnected(disconnectedTarget);
        _denetleyici?.RemoveSystemBackdropTarget(disconnectedTarget);
        _denetleyici?.Dispose();
        // Cleared so that later OpaklikUygula calls only update the field until a new target
        // connects.
        _denetleyici = null;
    }
}
