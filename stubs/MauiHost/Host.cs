// Stand-in for the platform that starts a MAUI app (Windows, Android), which can't run here. It
// installs the device stand-ins, builds the app, asks it for its window, gives the window and
// each shown page a handler, sends Appearing/Disappearing, and carries out the user's commands,
// letting queued work settle before it prints the page. Tests drive it in-process the same way.
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;

namespace HusuVakti.MauiHost;

public sealed class Host : IDisposable
{
    readonly UiThread _ui = new();
    readonly Renderer _renderer = new();
    readonly Dialogs _dialogs;
    readonly Action<string> _yaz;
    MauiApp _mauiApp = null!;
    IServiceScope _scope = null!;
    HostContext _ctx = null!;
    Window _pencere = null!;
    Page? _gorunen;
    bool _kapandi;

    /// <summary>Unhandled exceptions raised on the UI thread (in handlers, async void, timers).</summary>
    public List<Exception> Hatalar { get; } = new();

    /// <summary>Answers a dialog; null (or no reader) answers with its last button (cancel).</summary>
    public Func<Soru, string?>? CevapOku { get; set; }

    /// <summary>How long a command may keep the app busy before the page is printed anyway.</summary>
    public TimeSpan EnUzunBekleme { get; set; } = TimeSpan.FromSeconds(15);

    public Window Pencere => _pencere;
    public Page? GorunenSayfa => _gorunen;
    public IServiceProvider Services => _mauiApp.Services;

    Host(Action<string> yaz)
    {
        _yaz = yaz;
        _dialogs = new Dialogs(yaz);
        _ui.Hata = Hata;
        Platform.Yaz = yaz;
    }

    /// <summary>Starts the app that uygulamaKur builds (its MauiProgram.CreateMauiApp) and lets it
    /// settle on its first page.</summary>
    public static Host Baslat(Func<MauiApp> uygulamaKur, Action<string>? yaz = null, Func<Soru, string?>? cevapOku = null)
    {
        var host = new Host(yaz ?? Console.WriteLine) { CevapOku = cevapOku };
        host._ui.Calistir(() => host.Kur(uygulamaKur));
        host.Yerles();
        return host;
    }

    void Kur(Func<MauiApp> uygulamaKur)
    {
        UiThread.IstekleriSay();
        Platform.Kur(_ui, uygulamaKur.Method.DeclaringType?.Assembly ?? typeof(Host).Assembly);
        _mauiApp = uygulamaKur();

        // The application, as a platform makes it: its own context, then IPlatformApplication.
        var platform = new HostApplication(_mauiApp.Services);
        IPlatformApplication.Current = platform;
        var app = (Application)(platform.Application = _mauiApp.Services.GetRequiredService<IApplication>());
        app.StandInVer(new ApplicationStandIn(), new HostContext(_mauiApp.Services));

        // The window: a scope of the app's services, with the platform's dialogs.
        _scope = _mauiApp.Services.CreateScope();
        _ctx = new HostContext(new HostServices(_scope.ServiceProvider, _dialogs, _ui));
        foreach (var s in _scope.ServiceProvider.GetServices<IMauiInitializeScopedService>())
            s.Initialize(_scope.ServiceProvider);
        _pencere = (Window)((IApplication)app).CreateWindow(new ActivationState(_ctx));
        _pencere.StandInVer(new WindowStandIn(), _ctx);
        // Each page gets its handler as it joins the window (pushed, modal, shell content), as
        // the platform gives it a native view then.
        _pencere.DescendantAdded += (_, e) => { if (e.Element is Page p) SayfaKur(p); };
        if (_pencere.Page is { } kok) SayfaKur(kok);
        ((IWindow)_pencere).Created();
        ((IWindow)_pencere).Activated();
        _pencere.Page?.SendAppearing();
    }

    void SayfaKur(Page p)
    {
        if (((IElement)p).Handler is null) p.StandInVer(new PageStandIn(), _ctx);
    }

    /// <summary>The page on top: the last modal page, else the window's page, down through its
    /// containers (Shell, NavigationPage, tabs).</summary>
    Page? Ust()
    {
        var p = _pencere.Page?.Navigation.ModalStack.LastOrDefault() ?? _pencere.Page;
        if (p is Shell s && s.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController c && s.CurrentPage is null)
            c.GetOrCreateContent(); // the platform asks the shell for its current content
        while (p is IPageContainer<Page> { CurrentPage: { } ic } && ic != p) p = ic;
        return p;
    }

    /// <summary>Gives a newly shown page its handler and sends Disappearing/Appearing.</summary>
    bool Guncelle()
    {
        var ust = Ust();
        if (ust == _gorunen) return false;
        if (ust is not null) SayfaKur(ust);
        _gorunen?.SendDisappearing();
        _gorunen = ust;
        ust?.SendAppearing();
        return true;
    }

    /// <summary>Waits until queued work has run, answering dialogs as they come.</summary>
    void Yerles()
    {
        var son = DateTime.UtcNow + EnUzunBekleme;
        while (!_kapandi)
        {
            Thread.Sleep(15);
            if (_dialogs.Bekleyen is { } soru)
            {
                var cevap = CevapOku?.Invoke(soru);
                if (cevap is null) _yaz($"  < {cevap = soru.Secenekler[^1]}");
                _ui.Calistir(() => soru.Cevapla(cevap));
                son = DateTime.UtcNow + EnUzunBekleme;
                continue;
            }
            if (_ui.Sakin(TimeSpan.FromMilliseconds(300), TimeSpan.FromSeconds(1.5)))
            {
                if (!_ui.Calistir(Guncelle)) return;
                continue;
            }
            if (DateTime.UtcNow > son) { _yaz("(the app is still busy)"); return; }
        }
    }

    /// <summary>The shown page as text.</summary>
    public string Goster() => _ui.Calistir(() => _gorunen is null ? "(no page)" : _renderer.Ciz(_gorunen));

    /// <summary>Opens a route as `go` does and returns the page then shown.</summary>
    public Page? Git(string rota) { Komut("go " + rota, yazdir: false); return _gorunen; }

    /// <summary>Carries out one command line, lets the app settle and prints the page; false after quit.</summary>
    public bool Komut(string satir, bool yazdir = true)
    {
        var parca = satir.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parca.Length == 0) return true;
        string ad = parca[0].ToLowerInvariant(), arg = parca.Length > 1 ? parca[1].Trim() : "";
        string? not = null;
        try
        {
            switch (ad)
            {
                case "show": break;
                case "tap": not = Dokun(r => r.Dokun(arg)); break;
                case "type":
                    var ta = arg.Split(' ', 2);
                    not = Dokun(r => r.Yaz(ta[0], ta.Length > 1 ? ta[1].Replace("\\n", "\n") : ""));
                    break;
                case "set":
                    var sa = arg.Split(' ', 2);
                    not = sa.Length == 2 ? Dokun(r => r.Ayarla(sa[0], sa[1])) : "(set <x:Name> <value>)";
                    break;
                case "hold": // a long press, as a platform sends it: Pressed, ~600 ms, Released, Clicked
                    IButtonController? bd = null;
                    not = Dokun(r => (bd = r.Dugme(arg)) is null ? $"(no button '{arg}' is shown)" : null);
                    if (bd is not null) { _ui.Calistir(bd.SendPressed); Thread.Sleep(600); _ui.Calistir(() => { bd.SendReleased(); bd.SendClicked(); }); }
                    break;
                case "toggle": not = Dokun(r => r.Degistir(arg)); break;
                case "pick":
                    var pa = arg.Split(' ', 2);
                    not = pa.Length == 2 && int.TryParse(pa[1], out var i) ? Dokun(r => r.Sec(pa[0], i)) : "(pick <x:Name> <index>)";
                    break;
                case "go": _ui.Calistir(() => Izle(() => Shell.Current.GoToAsync(arg))); break;
                case "back": not = _ui.Calistir(Geri); break;
                case "wait":
                    if (double.TryParse(arg, System.Globalization.CultureInfo.InvariantCulture, out var sn)) Thread.Sleep(TimeSpan.FromSeconds(sn));
                    break;
                case "heading":
                    if (double.TryParse(arg, System.Globalization.CultureInfo.InvariantCulture, out var d)) Platform.Pusula.Yon(d);
                    break;
                case "quit": Dispose(); return false;
                default:
                    _yaz("commands: show | tap <name or text>[#N] | hold <name or text> | type <name> <text, \\n: new line> | toggle <name> | pick <name> <index> | set <name> <value> | go <route> | back | wait <s> | heading <deg> | quit");
                    return true;
            }
        }
        catch (Exception e) { Hata(e); } // thrown at once by the app's handler
        if (not is not null) _yaz(not);
        Yerles();
        if (yazdir) _yaz(Goster());
        return true;
    }

    /// <summary>A touch on what the page shows now.</summary>
    string? Dokun(Func<Renderer, string?> dokunus) => _ui.Calistir(() =>
    {
        if (_gorunen is null) return "(no page)";
        _renderer.Ciz(_gorunen);
        return dokunus(_renderer);
    });

    string? Geri()
    {
        var modal = _pencere.Page?.Navigation.ModalStack;
        if (modal is { Count: > 0 }) { Izle(() => _pencere.Page!.Navigation.PopModalAsync()); return null; }
        return _pencere.Page?.SendBackButtonPressed() == true ? null : "(nothing to go back to)";
    }

    async void Izle(Func<Task> is_)
    {
        try { await is_(); }
        catch (Exception e) { Hata(e); }
    }

    void Hata(Exception e)
    {
        while (e is System.Reflection.TargetInvocationException or AggregateException && e.InnerException is { } ic) e = ic;
        lock (Hatalar) Hatalar.Add(e);
        var kareler = new StackTrace(e, true).GetFrames(); // the app's own source first, else MAUI's
        var yer = kareler.FirstOrDefault(f => File.Exists(f.GetFileName())) ?? kareler.FirstOrDefault(f => f.GetFileName() is not null);
        _yaz($"! {e.GetType().Name}: {e.Message}" +
             (yer is null ? "" : $" ({yer.GetMethod()?.DeclaringType?.Name}.{yer.GetMethod()?.Name}, {yer.GetFileName()}:{yer.GetFileLineNumber()})"));
    }

    public void Dispose()
    {
        if (_kapandi) return;
        _ui.Calistir(() =>
        {
            _gorunen?.SendDisappearing();
            var w = (IWindow)_pencere;
            if (_pencere.IsActivated) w.Deactivated();
            w.Stopped();
            w.Destroying();
        });
        _kapandi = true;
        _ui.Durdur();
        _scope.Dispose();
    }
}
