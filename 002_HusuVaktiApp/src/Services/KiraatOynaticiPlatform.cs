/*
 * Connects a media player element to the Windows system media transport controls, so that hardware
 * media keys and the system media panel drive playback through four callbacks supplied by the
 * caller. The constructor looks up the player in the handler's native view straight away, and that
 * lookup is the only place the controls are captured. After that, BaslikGuncelle and DurumGuncelle
 * push the title and playback state to the system panel, and Birak detaches the listener. Every
 * step swallows exceptions, so if no player is found all the public methods quietly do nothing.
 */
using Microsoft.Maui.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Media;
using Windows.Media.Playback;

namespace HusuVakti.App.Services;

/// <summary>
/// Windows'ta oynatıcıyı sistem medya denetimleriyle (SMTC) bütünleştirir: donanım medya tuşları ve
/// sistemin medya paneli oynat/duraklat/önceki/sonraki komutlarını bu oynatıcıya iletir.
/// </summary>
internal sealed class KiraatOynaticiPlatform
{
    /// <summary>
    /// Its PlatformView is read only once, in the constructor, so the native view must already
    /// exist at construction time.
    /// </summary>
    private readonly IElementHandler _handler;
    private readonly Action _oynat;
    private readonly Action _duraklat;
    private readonly Action _onceki;
    private readonly Action _sonraki;

    /// <summary>
    /// Stays null when no player was found or setup threw, and every public method then returns
    /// without acting.
    /// </summary>
    private SystemMediaTransportControls? _smtc;

    public KiraatOynaticiPlatform(IElementHandler handler, Action oynat, Action duraklat,
        Action onceki, Action sonraki)
    {
        _handler = handler;
        _oynat = oynat;
        _duraklat = duraklat;
        _onceki = onceki;
        _sonraki = sonraki;
        // The lookup runs only here, so a player added to the view later is never connected.
        Hazirla();
    }

    private void Hazirla()
    {
        try
        {
            // Only the direct children of a native Panel are searched, not deeper descendants.
            if (_handler.PlatformView is not Panel ana)
            {
                return;
            }

            foreach (UIElement cocuk in ana.Children)
            {
                // Takes the first MediaPlayerElement that has a non-null MediaPlayer; the return
                // below stops the search there.
                if (cocuk is MediaPlayerElement { MediaPlayer: { } oynatici })
                {
                    // With the player's built-in command manager turned off, the system controls
                    // no longer act on the player on their own, and button presses reach
                    // SmtcDugmesi instead.
                    oynatici.CommandManager.IsEnabled = false;
                    SystemMediaTransportControls denetimler = oynatici.SystemMediaTransportControls;
                    denetimler.IsEnabled = true;
                    denetimler.IsPlayEnabled = true;
                    denetimler.IsPauseEnabled = true;
                    denetimler.IsPreviousEnabled = true;
                    denetimler.IsNextEnabled = true;
                    denetimler.ButtonPressed += SmtcDugmesi;
                    _smtc = denetimler;
                    return;
                }
            }
        }
        catch (Exception)
        {
            // Özellik kullanılamıyorsa standart oynatma denetimine düşülür.
        }
    }

    /// <summary>
    /// The system raises ButtonPressed off the UI thread, so the callbacks are marshalled to the
    /// main thread.
    /// </summary>
    private void SmtcDugmesi(SystemMediaTransportControls sender, SystemMediaTransportControlsButtonPressedEventArgs args)
    {
        // The button value is read before the hop to the main thread, so the lambda does not
        // depend on the event args.
        SystemMediaTransportControlsButton dugme = args.Button;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                // Buttons other than these four, such as Stop, are ignored.
                switch (dugme)
                {
                    case SystemMediaTransportControlsButton.Play:
                        _oynat();
                        break;
                    case SystemMediaTransportControlsButton.Pause:
                        _duraklat();
                        break;
                    case SystemMediaTransportControlsButton.Previous:
                        _onceki();
                        break;
                    case SystemMediaTransportControlsButton.Next:
                        _sonraki();
                        break;
                }
            }
            catch (Exception)
            {
                // Bütünleştirme isteğe bağlıdır; uygulamayı etkilemesin.
            }
        });
    }

    public void BaslikGuncelle(string baslik, string? sanatci)
    {
        try
        {
            if (_smtc is null)
            {
                return;
            }

            SystemMediaTransportControlsDisplayUpdater guncelleyici = _smtc.DisplayUpdater;
            guncelleyici.Type = MediaPlaybackType.Music;
            guncelleyici.MusicProperties.Title = baslik;
            guncelleyici.MusicProperties.Artist = sanatci;
            guncelleyici.Update();
        }
        catch (Exception)
        {
            // Başlık gösterimi isteğe bağlıdır; oynatmayı etkilemesin.
        }
    }

    public void DurumGuncelle(bool caliyor, bool etkin)
    {
        try
        {
            if (_smtc is null)
            {
                return;
            }

            // A session that is not active always shows Stopped, whatever caliyor says; for
            // example (caliyor true, etkin false) gives Stopped and (false, true) gives Paused.
            _smtc.PlaybackStatus = !etkin ? MediaPlaybackStatus.Stopped
                : caliyor ? MediaPlaybackStatus.Playing : MediaPlaybackStatus.Paused;
        }
        catch (Exception)
        {
            // Durum bildirimi isteğe bağlıdır; oynatmayı etkilemesin.
        }
    }

    /// <summary>
    /// Düğme dinleyicisini kaldırır ve sistem medya denetimlerindeki oturumu kapatır.
    /// </summary>
    public void Birak()
    {
        try
        {
            if (_smtc is not null)
            {
                _smtc.ButtonPressed -= SmtcDugmesi;
                _smtc.PlaybackStatus = MediaPlaybackStatus.Closed;
            }
        }
        catch (Exception)
        {
            // Temizlik isteğe bağlıdır.
        }

        // Cleared even if the cleanup threw, so later title or status updates become no-ops.
        _smtc = null;
    }
}
