/*
 * Bridges reader keyboard and mouse-wheel input from a WinUI element tree to two callbacks
 * supplied by the page. Baglan attaches a key-preview handler and a wheel handler to the content
 * root. Each handler maps input to a shortcut or a step and marks the event handled only when the
 * callback returns true. Dispose detaches both handlers and also runs at the start of Baglan, so
 * rebinding never stacks handlers.
 */
using HusuVakti.Core.Kuran;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace HusuVakti.App.WinUI;

/// <summary>
/// Okuyucu klavye + tekerlek kısayolları — PreviewKeyDown (tünelleme) ile
/// yakalar ki iç kontroller olayı yutmasın. Odak bir metin girişindeyse
/// ←/→/Space'e dokunulmaz (normal düzenleme bozulmasın); Esc/Ctrl+F/Ctrl+G
/// her zaman işlenir. Tekerlek yalnız Ctrl basılı değilken işlenir.
/// Nihai karar sayfanın verdiği geri çağrılarda; bu sınıf yalnız köprü.
/// </summary>
public sealed class OkuyucuKlavye : IDisposable
{
    private readonly Func<OkuyucuKisayol, bool> _kisayol;
    private readonly Func<int, bool> _tekerlek;
    private Microsoft.UI.Xaml.UIElement? _kok;
    /// <summary>
    /// Kept as one delegate instance so RemoveHandler receives the same handler that AddHandler
    /// registered.
    /// </summary>
    private readonly PointerEventHandler _tekerlekIsleyici;

    public OkuyucuKlavye(
        Func<OkuyucuKisayol, bool> kisayol,
        Func<int, bool> tekerlek)
    {
        _kisayol = kisayol;
        _tekerlek = tekerlek;
        _tekerlekIsleyici = TekerlekDondu;
    }

    /// <summary>Pencere hazır olduğunda çağır (sayfa Window'a bağlanınca).</summary>
    public void Baglan(Microsoft.Maui.Controls.Page sayfa)
    {
        Dispose();
        if (sayfa.Handler?.PlatformView is not Microsoft.UI.Xaml.UIElement eleman)
        {
            return;
        }
        // Hooking the XamlRoot content rather than the page element catches keys and wheel events
        // anywhere in the window; the page element is used only when there is no root content.
        _kok = eleman.XamlRoot?.Content ?? eleman;
        _kok.PreviewKeyDown += TusAsagi;
        // handledEventsToo: iç kontrollerin işlediği tekerlek olayları da gelsin.
        _kok.AddHandler(Microsoft.UI.Xaml.UIElement.PointerWheelChangedEvent, _tekerlekIsleyici, true);
    }

    public void Dispose()
    {
        if (_kok is null)
        {
            return;
        }
        _kok.PreviewKeyDown -= TusAsagi;
        _kok.RemoveHandler(Microsoft.UI.Xaml.UIElement.PointerWheelChangedEvent, _tekerlekIsleyici);
        _kok = null;
    }

    /// <summary>
    /// Reads the live key state on the current thread instead of the event's own modifiers.
    /// </summary>
    private static bool Basili(VirtualKey tus)
        => Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(tus)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    private bool OdakYaziyor()
    {
        object? odak = _kok?.XamlRoot is { } kok
            ? Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(kok)
            : null;
        // Arrow keys and Space have meaning inside these controls, so focus in any of them
        // suppresses the reader's navigation keys.
        return odak is Microsoft.UI.Xaml.Controls.TextBox
            or Microsoft.UI.Xaml.Controls.PasswordBox
            or Microsoft.UI.Xaml.Controls.RichEditBox
            or Microsoft.UI.Xaml.Controls.AutoSuggestBox
            or Microsoft.UI.Xaml.Controls.ComboBox
            or Microsoft.UI.Xaml.Controls.Slider;
    }

    private void TusAsagi(object? sender, KeyRoutedEventArgs e)
    {
        try
        {
            // Ctrl counts only when Alt is not held, so Ctrl+Alt combinations, which AltGr also
            // produces, do not trigger search or go-to.
            bool ctrl = Basili(VirtualKey.Control) && !Basili(VirtualKey.Menu);
            bool alt = Basili(VirtualKey.Menu);
            OkuyucuKisayol? kisayol = null;

            if (ctrl)
            {
                kisayol = e.Key switch
                {
                    VirtualKey.F => OkuyucuKisayol.Ara,
                    VirtualKey.G => OkuyucuKisayol.Git,
                    _ => null,
                };
            }
            else if (!alt)
            {
                if (e.Key == VirtualKey.Escape)
                {
                    kisayol = OkuyucuKisayol.Kapat;
                }
                else if (!OdakYaziyor())
                {
                    kisayol = e.Key switch
                    {
                        VirtualKey.Left => OkuyucuKisayol.Sol,
                        VirtualKey.Right => OkuyucuKisayol.Sag,
                        VirtualKey.Space => OkuyucuKisayol.Bosluk,
                        _ => null,
                    };
                }
            }

            // Keys the callback does not claim stay unhandled and continue to the focused control.
            if (kisayol is { } k && _kisayol(k))
            {
                e.Handled = true;
            }
        }
        catch (Exception)
        {
            // Klavye geri-bağlaması asla crash yapmasın.
        }
    }

    private void TekerlekDondu(object? sender, PointerRoutedEventArgs e)
    {
        try
        {
            // Ctrl+wheel is left untouched for other handlers.
            if (Basili(VirtualKey.Control))
            {
                return;
            }

            // A step of 0 is ignored, and the event is left unhandled.
            var adim = TekerlekMantigi.Adim(e.GetCurrentPoint(null).Properties.MouseWheelDelta);
            if (adim != 0 && _tekerlek(adim))
            {
                e.Handled = true;
            }
        }
        catch (Exception)
        {
            // Olay işleyicisi asla istisna dışarı sızdırmasın.
        }
    }
}
