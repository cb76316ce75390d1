// Stand-ins for the device services that a platform (Windows, Android) gives MAUI Essentials and
// that can't be had here: MAUI's plain net10.0 assembly throws NotImplementedInReferenceAssembly-
// Exception for each. Storage is real (files in the data folder); devices only print what they
// would do. They are installed through MAUI's internal setters, by reflection, here only.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.Accessibility;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace HusuVakti.MauiHost;

static class Platform
{
    public static Action<string> Yaz = Console.WriteLine;
    public static HostCompass Pusula { get; } = new();

    /// <summary>The data folder: HUSUVAKTI_VERI, else ~/.husuvakti.</summary>
    public static string VeriKlasoru() =>
        Environment.GetEnvironmentVariable("HUSUVAKTI_VERI") is { Length: > 0 } v ? Path.GetFullPath(v)
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".husuvakti");

    public static void Kur(UiThread ui, Assembly uygulama)
    {
        var veri = VeriKlasoru();
        Directory.CreateDirectory(veri);
        // Storage here is a real folder set by HUSUVAKTI_VERI, not an app sandbox, so its files
        // outlive the app and are shared by every run that uses the same folder.
        Ata(typeof(FileSystem), "SetCurrent", new HostFileSystem(veri));
        Ata(typeof(Preferences), "SetDefault", new HostPreferences(Path.Combine(veri, "mauihost-preferences.json")));
        Ata(typeof(MainThread), "SetCustomImplementation", (Func<bool>)(() => ui.UzerindeMi), (Action<Action>)(a => ui.Dispatch(a)));
        Microsoft.Maui.Dispatching.DispatcherProvider.SetCurrent(ui);
        Ata(typeof(Geolocation), "SetDefault", new HostGeolocation());
        Ata(typeof(Compass), "SetDefault", Pusula);
        Pusula.Ui = ui;
        Ata(typeof(Vibration), "SetDefault", new HostVibration());
        Ata(typeof(HapticFeedback), "SetDefault", new HostHaptic());
        Ata(typeof(Launcher), "SetDefault", new HostLauncher());
        Ata(typeof(DeviceDisplay), "SetCurrent", new HostDisplay());
        Ata(typeof(SemanticScreenReader), "SetDefault", new HostScreenReader());
        Ata(typeof(Connectivity), "SetCurrent", new HostConnectivity());
        Ata(typeof(AppInfo), "SetCurrent", new HostAppInfo(uygulama));
    }

    static void Ata(Type t, string ad, params object[] args) =>
        (t.GetMethod(ad, BindingFlags.NonPublic | BindingFlags.Static)
            ?? throw new MissingMethodException(t.FullName, ad)).Invoke(null, args);
}

/// <summary>
/// App package files are read from Resources/Raw under the host's own base folder, not from an
/// installed package.
/// </summary>
sealed class HostFileSystem(string veri) : IFileSystem
{
    public string AppDataDirectory => veri;
    public string CacheDirectory => Directory.CreateDirectory(Path.Combine(veri, "cache")).FullName;

    static string PaketYolu(string ad) => Path.Combine(AppContext.BaseDirectory, "Resources", "Raw",
        ad.Replace('\\', '/').TrimStart('/'));

    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(PaketYolu(filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(PaketYolu(filename)));
}

/// <summary>Preferences kept as text in one JSON file: { sharedName: { key: value } }.</summary>
sealed class HostPreferences(string dosya) : IPreferences
{
    readonly Dictionary<string, Dictionary<string, string>> _d = File.Exists(dosya)
        ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(dosya)) ?? new()
        : new();

    Dictionary<string, string> Kume(string? ad)
    {
        if (!_d.TryGetValue(ad ?? "", out var k)) _d[ad ?? ""] = k = new();
        return k;
    }

    void Kaydet() => File.WriteAllText(dosya, JsonSerializer.Serialize(_d, new JsonSerializerOptions { WriteIndented = true }));

    public bool ContainsKey(string key, string? sharedName = null) { lock (_d) return Kume(sharedName).ContainsKey(key); }
    public void Remove(string key, string? sharedName = null) { lock (_d) { Kume(sharedName).Remove(key); Kaydet(); } }
    public void Clear(string? sharedName = null) { lock (_d) { Kume(sharedName).Clear(); Kaydet(); } }

    /// <summary>
    /// Every change rewrites the whole JSON file, and a type that MAUI would refuse with
    /// NotSupportedException is stored here through its text instead.
    /// </summary>
    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (_d)
        {
            if (value is null) Kume(sharedName).Remove(key);
            else Kume(sharedName)[key] = value switch
            {
                DateTime t => t.ToBinary().ToString(CultureInfo.InvariantCulture),
                DateTimeOffset o => o.ToString("O", CultureInfo.InvariantCulture),
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString()!,
            };
            Kaydet();
        }
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        string? s;
        lock (_d) if (!Kume(sharedName).TryGetValue(key, out s)) return defaultValue;
        try
        {
            object v = typeof(T) == typeof(DateTime) ? DateTime.FromBinary(long.Parse(s, CultureInfo.InvariantCulture))
                : typeof(T) == typeof(DateTimeOffset) ? DateTimeOffset.Parse(s, CultureInfo.InvariantCulture)
                : Convert.ChangeType(s, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
            return (T)v;
        }
        catch (FormatException) { return defaultValue; }
    }
}

/// <summary>The point in HUSUVAKTI_KONUM=lat,lon, else no fix.</summary>
sealed class HostGeolocation : IGeolocation
{
    static Location? Konum()
    {
        var p = Environment.GetEnvironmentVariable("HUSUVAKTI_KONUM")?.Split(',');
        return p is { Length: 2 }
            && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
            && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon)
            ? new Location(lat, lon, DateTimeOffset.Now) : null;
    }

    public Task<Location?> GetLastKnownLocationAsync() => Task.FromResult(Konum());
    /// <summary>
    /// The request and the token are ignored and no permission is asked: the location is read from
    /// HUSUVAKTI_KONUM on each call, and is null when that is unset or is not two numbers.
    /// </summary>
    public Task<Location?> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) => Task.FromResult(Konum());
    public bool IsListeningForeground => false;
    public bool IsEnabled => true;
    /// <summary>
    /// Listening never starts, and neither event is ever raised.
    /// </summary>
    public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request) => Task.FromResult(false);
    public void StopListeningForeground() { }
    public event EventHandler<GeolocationLocationChangedEventArgs>? LocationChanged { add { } remove { } }
    public event EventHandler<GeolocationListeningFailedEventArgs>? ListeningFailed { add { } remove { } }
}

/// <summary>Reports the heading given by the host's `heading` command.</summary>
sealed class HostCompass : ICompass
{
    double? _yon;
    public UiThread? Ui;
    public bool IsSupported => true;
    public bool IsMonitoring { get; private set; }
    public event EventHandler<CompassChangedEventArgs>? ReadingChanged;
    public void Start(SensorSpeed sensorSpeed) => Start(sensorSpeed, true);
    /// <summary>
    /// Speed and filter are ignored, and a second Start does not throw as MAUI's does; a reading
    /// goes out, on the UI thread, only once a heading command has given one.
    /// </summary>
    public void Start(SensorSpeed sensorSpeed, bool applyLowPassFilter) { IsMonitoring = true; Bildir(); }
    public void Stop() => IsMonitoring = false;
    public void Yon(double derece) { _yon = derece; Bildir(); }

    void Bildir()
    {
        if (IsMonitoring && _yon is double y)
            Ui?.Dispatch(() => ReadingChanged?.Invoke(this, new CompassChangedEventArgs(new CompassData(y))));
    }
}

sealed class HostVibration : IVibration
{
    public bool IsSupported => true;
    public void Vibrate() => Vibrate(TimeSpan.FromMilliseconds(500));
    public void Vibrate(TimeSpan duration) => Platform.Yaz($"~ vibrate {duration.TotalMilliseconds:0} ms");
    public void Cancel() => Platform.Yaz("~ vibrate: cancel");
}

sealed class HostHaptic : IHapticFeedback
{
    public bool IsSupported => true;
    public void Perform(HapticFeedbackType type) => Platform.Yaz($"~ haptic {type}");
}

sealed class HostLauncher : ILauncher
{
    /// <summary>
    /// Every URI counts as openable, and nothing is opened: the request is only printed.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) { Platform.Yaz($"~ open {uri}"); return Task.FromResult(true); }
    public Task<bool> OpenAsync(OpenFileRequest request) { Platform.Yaz($"~ open file {request.File?.FullPath}"); return Task.FromResult(true); }
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}

sealed class HostDisplay : IDeviceDisplay
{
    bool _acik;
    public bool KeepScreenOn
    {
        get => _acik;
        set { if (_acik != value) Platform.Yaz($"~ keep screen on: {(value ? "on" : "off")}"); _acik = value; }
    }
    /// <summary>
    /// A fixed 1280×800 landscape display at density 1, and its change event is never raised.
    /// </summary>
    public DisplayInfo MainDisplayInfo => new(1280, 800, 1, DisplayOrientation.Landscape, DisplayRotation.Rotation0);
    public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
}

sealed class HostScreenReader : ISemanticScreenReader
{
    public void Announce(string text) => Platform.Yaz($"~ screen reader: {text}");
}

/// <summary>The network in HUSUVAKTI_AG=wifi|hucresel|yok, default wifi.</summary>
sealed class HostConnectivity : IConnectivity
{
    /// <summary>
    /// The network is read once, at construction, any other value counts as wifi, and
    /// ConnectivityChanged is never raised.
    /// </summary>
    readonly string _ag = Environment.GetEnvironmentVariable("HUSUVAKTI_AG")?.Trim().ToLowerInvariant() ?? "wifi";
    public IEnumerable<ConnectionProfile> ConnectionProfiles =>
        _ag switch { "hucresel" => [ConnectionProfile.Cellular], "yok" => [], _ => [ConnectionProfile.WiFi] };
    public NetworkAccess NetworkAccess => _ag == "yok" ? NetworkAccess.None : NetworkAccess.Internet;
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
}

sealed class HostAppInfo(Assembly uygulama) : IAppInfo
{
    public string PackageName => uygulama.GetName().Name ?? "app";
    public string Name => PackageName;
    public string VersionString => Version.ToString(3);
    public Version Version => uygulama.GetName().Version ?? new Version(1, 0, 0);
    public string BuildString => Version.Revision.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// The theme is always Unspecified, and the version comes from the app's assembly, or 1.0.0 if
    /// it has none.
    /// </summary>
    public AppTheme RequestedTheme => AppTheme.Unspecified;
    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    public void ShowSettingsUI() => Platform.Yaz("~ settings opened");
}
