// Stand-in for CommunityToolkit.Maui's MediaElement, which is not served here; it plays nothing aloud.
using System.Diagnostics;
using CommunityToolkit.Maui.Core;

namespace CommunityToolkit.Maui.Views;

/// <summary>
/// A media player without a device: it opens the file, takes its length from the MP3's constant bitrate,
/// moves Position on at Speed while Playing and raises MediaEnded at the end. No sound is made.
/// </summary>
public class MediaElement : View
{
    /// <summary>
    /// Simulates playback with this 100 ms timer: each tick, under _gate, moves Position on by the
    /// elapsed wall-clock time times Speed, and at the end stops the timer and raises MediaEnded.
    /// The toolkit plays through the platform's player instead, so no audio is decoded or heard
    /// here.
    /// </summary>
    static readonly TimeSpan Step = TimeSpan.FromMilliseconds(100);

    public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(MediaSource),
        typeof(MediaElement), null, propertyChanged: (b, _, n) => ((MediaElement)b).Open(n as MediaSource));
    public static readonly BindableProperty ShouldAutoPlayProperty = Create<bool>(nameof(ShouldAutoPlay), false);
    /// <summary>
    /// This value is only stored: with no platform view, no controls are drawn, while the toolkit
    /// shows its transport controls when this is true.
    /// </summary>
    public static readonly BindableProperty ShouldShowPlaybackControlsProperty = Create<bool>(nameof(ShouldShowPlaybackControls), true);
    public static readonly BindableProperty ShouldKeepScreenOnProperty = Create<bool>(nameof(ShouldKeepScreenOn), false);
    public static readonly BindableProperty ShouldLoopPlaybackProperty = Create<bool>(nameof(ShouldLoopPlayback), false);
    public static readonly BindableProperty SpeedProperty = Create<double>(nameof(Speed), 1.0);
    public static readonly BindableProperty MetadataTitleProperty = Create<string>(nameof(MetadataTitle), string.Empty);
    public static readonly BindableProperty MetadataArtistProperty = Create<string>(nameof(MetadataArtist), string.Empty);

    static readonly BindablePropertyKey PositionKey = CreateReadOnly<TimeSpan>(nameof(Position), TimeSpan.Zero);
    static readonly BindablePropertyKey DurationKey = CreateReadOnly<TimeSpan>(nameof(Duration), TimeSpan.Zero);
    static readonly BindablePropertyKey CurrentStateKey = CreateReadOnly<MediaElementState>(nameof(CurrentState), MediaElementState.None);
    public static readonly BindableProperty PositionProperty = PositionKey.BindableProperty;
    public static readonly BindableProperty DurationProperty = DurationKey.BindableProperty;
    public static readonly BindableProperty CurrentStateProperty = CurrentStateKey.BindableProperty;

    static BindableProperty Create<T>(string name, T value) => BindableProperty.Create(name, typeof(T), typeof(MediaElement), value);
    static BindablePropertyKey CreateReadOnly<T>(string name, T value) => BindableProperty.CreateReadOnly(name, typeof(T), typeof(MediaElement), value);

    readonly object _gate = new();
    IDispatcherTimer? _dispatcherTimer;
    Timer? _threadTimer;
    long _lastTick;

    public event EventHandler? MediaOpened;
    public event EventHandler? MediaEnded;
    public event EventHandler<MediaFailedEventArgs>? MediaFailed;
    public event EventHandler<MediaStateChangedEventArgs>? StateChanged;

    public MediaSource? Source { get => (MediaSource?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
    public bool ShouldAutoPlay { get => (bool)GetValue(ShouldAutoPlayProperty); set => SetValue(ShouldAutoPlayProperty, value); }
    public bool ShouldShowPlaybackControls { get => (bool)GetValue(ShouldShowPlaybackControlsProperty); set => SetValue(ShouldShowPlaybackControlsProperty, value); }
    /// <summary>Kept as asked; there is no screen to keep on.</summary>
    public bool ShouldKeepScreenOn { get => (bool)GetValue(ShouldKeepScreenOnProperty); set => SetValue(ShouldKeepScreenOnProperty, value); }
    public bool ShouldLoopPlayback { get => (bool)GetValue(ShouldLoopPlaybackProperty); set => SetValue(ShouldLoopPlaybackProperty, value); }
    public double Speed { get => (double)GetValue(SpeedProperty); set => SetValue(SpeedProperty, value); }
    public string MetadataTitle { get => (string)GetValue(MetadataTitleProperty); set => SetValue(MetadataTitleProperty, value); }
    public string MetadataArtist { get => (string)GetValue(MetadataArtistProperty); set => SetValue(MetadataArtistProperty, value); }
    public TimeSpan Position { get => (TimeSpan)GetValue(PositionProperty); private set => SetValue(PositionKey, value); }
    public TimeSpan Duration { get => (TimeSpan)GetValue(DurationProperty); private set => SetValue(DurationKey, value); }
    public MediaElementState CurrentState { get => (MediaElementState)GetValue(CurrentStateProperty); private set => SetValue(CurrentStateKey, value); }

    public void Play()
    {
        lock (_gate)
        {
            if (CurrentState is MediaElementState.None or MediaElementState.Opening or MediaElementState.Failed
                or MediaElementState.Playing) return;
            if (Position >= Duration) Position = TimeSpan.Zero; // played to the end: start again
            _lastTick = Stopwatch.GetTimestamp();
            StartTimer();
        }
        SetState(MediaElementState.Playing);
    }

    public void Pause()
    {
        lock (_gate)
        {
            if (CurrentState != MediaElementState.Playing) return;
            Advance();
            StopTimer();
        }
        SetState(MediaElementState.Paused);
    }

    public void Stop()
    {
        lock (_gate)
        {
            StopTimer();
            Position = TimeSpan.Zero;
        }
        if (CurrentState is MediaElementState.Playing or MediaElementState.Paused) SetState(MediaElementState.Stopped);
    }

    public Task SeekTo(TimeSpan position, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        lock (_gate)
        {
            Position = position < TimeSpan.Zero ? TimeSpan.Zero : position > Duration ? Duration : position;
            _lastTick = Stopwatch.GetTimestamp();
        }
        return Task.CompletedTask;
    }

    void Open(MediaSource? source)
    {
        lock (_gate)
        {
            StopTimer();
            Position = TimeSpan.Zero;
            Duration = TimeSpan.Zero;
        }
        if (source is null) { SetState(MediaElementState.None); return; }
        SetState(MediaElementState.Opening);

        // Only a FileMediaSource naming an existing file opens. Any other source fails here,
        // unlike the toolkit, which also plays URIs and resources.
        string? path = (source as FileMediaSource)?.Path;
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) { Fail($"File not found: {path}"); return; }
        TimeSpan? length;
        // Duration is estimated from the first frame's bitrate and the file size. The toolkit
        // instead reports the length that the platform player decodes.
        try { length = Mp3Length.Read(path); }
        catch (Exception e) { Fail(e.Message); return; }
        if (length is null) { Fail($"No MPEG audio frame in {path}"); return; }

        Duration = length.Value;
        SetState(MediaElementState.Stopped);
        MediaOpened?.Invoke(this, EventArgs.Empty);
        if (ShouldAutoPlay) Play();
    }

    void Fail(string message)
    {
        SetState(MediaElementState.Failed);
        MediaFailed?.Invoke(this, new MediaFailedEventArgs(message));
    }

    void SetState(MediaElementState state)
    {
        MediaElementState previous = CurrentState;
        if (previous == state) return;
        CurrentState = state;
        StateChanged?.Invoke(this, new MediaStateChangedEventArgs(previous, state));
    }

    /// <summary>Moves Position on by the real time since the last tick × Speed; true at the file's end.</summary>
    bool Advance()
    {
        long now = Stopwatch.GetTimestamp();
        TimeSpan elapsed = Stopwatch.GetElapsedTime(_lastTick, now);
        _lastTick = now;
        TimeSpan position = Position + elapsed * Math.Max(Speed, 0);
        if (position < Duration) { Position = position; return false; }
        if (ShouldLoopPlayback && Duration > TimeSpan.Zero)
        {
            Position = TimeSpan.FromTicks((position - Duration).Ticks % Duration.Ticks);
            return false;
        }
        Position = Duration;
        return true;
    }

    void Tick()
    {
        lock (_gate)
        {
            if (CurrentState != MediaElementState.Playing || !Advance()) return;
            StopTimer();
        }
        SetState(MediaElementState.Stopped);
        MediaEnded?.Invoke(this, EventArgs.Empty);
    }

    void StartTimer()
    {
        IDispatcher? dispatcher;
        try { dispatcher = Dispatcher; } catch (InvalidOperationException) { dispatcher = null; } // no platform
        if (dispatcher != null)
        {
            if (_dispatcherTimer == null)
            {
                _dispatcherTimer = dispatcher.CreateTimer();
                _dispatcherTimer.Interval = Step;
                _dispatcherTimer.Tick += (_, _) => Tick();
            }
            _dispatcherTimer.Start();
        }
        else _threadTimer ??= new Timer(_ => Tick(), null, Step, Step);
    }

    void StopTimer()
    {
        _dispatcherTimer?.Stop();
        _threadTimer?.Dispose();
        _threadTimer = null;
    }
}
