// Stand-ins for the platform's handlers, which can't run here: the application, its window and
// each shown page get a handler with no native view, so that MAUI finds their MauiContext (the
// app's services, with the platform's dialogs answered by the host) as it does on a device.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;

namespace HusuVakti.MauiHost;

sealed class HostApplication(IServiceProvider services) : IPlatformApplication
{
    public IServiceProvider Services => services;
    public IApplication Application { get; set; } = null!;
}

sealed class HostContext(IServiceProvider services) : IMauiContext
{
    public IServiceProvider Services => services;
    public IMauiHandlersFactory Handlers => services.GetRequiredService<IMauiHandlersFactory>();
}

/// <summary>The app's services, plus the platform's alert, action sheet and prompt, which MAUI
/// asks for as keyed services, and animations that run on the UI thread.</summary>
sealed class HostServices(IServiceProvider inner, Dialogs dialogs, IDispatcher ui) : IServiceProvider, IKeyedServiceProvider
{
    readonly IAnimationManager _animasyon = new AnimationManager(new UiTicker(ui));

    public object? GetService(Type serviceType) =>
        serviceType == typeof(IAnimationManager) ? _animasyon : inner.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
    {
        "Microsoft.Maui.Controls.DisplayAlert" when serviceType == typeof(Func<Page, AlertArguments, Task<bool>>)
            => (Func<Page, AlertArguments, Task<bool>>)dialogs.Alert,
        "Microsoft.Maui.Controls.DisplayActionSheet" when serviceType == typeof(Func<Page, ActionSheetArguments, Task<string>>)
            => (Func<Page, ActionSheetArguments, Task<string>>)dialogs.ActionSheet,
        "Microsoft.Maui.Controls.DisplayPrompt" when serviceType == typeof(Func<Page, PromptArguments, Task<string>>)
            => (Func<Page, PromptArguments, Task<string>>)dialogs.Prompt,
        _ => (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey),
    };

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        GetKeyedService(serviceType, serviceKey)
        ?? throw new InvalidOperationException($"No keyed service {serviceType} '{serviceKey}'.");
}

/// <summary>The platform's frame clock: ticks on the UI thread.</summary>
sealed class UiTicker(IDispatcher ui) : Ticker
{
    IDispatcherTimer? _t;
    public override bool IsRunning => _t?.IsRunning == true;

    public override void Start()
    {
        if (_t is null) { _t = ui.CreateTimer(); _t.Interval = TimeSpan.FromMilliseconds(1000.0 / MaxFps); _t.Tick += (_, _) => Fire?.Invoke(); }
        _t.Start();
    }

    public override void Stop() => _t?.Stop();
}

sealed class ApplicationStandIn() : ElementHandler<IApplication, object>(new PropertyMapper<IApplication, ApplicationStandIn>())
{
    protected override object CreatePlatformElement() => new();
}

sealed class WindowStandIn() : ElementHandler<IWindow, object>(new PropertyMapper<IWindow, WindowStandIn>())
{
    protected override object CreatePlatformElement() => new();
}

sealed class PageStandIn() : ViewHandler<IView, object>(new PropertyMapper<IView, PageStandIn>())
{
    protected override object CreatePlatformView() => new();
}

static class HandlerExtensions
{
    public static void StandInVer(this Element e, IElementHandler h, IMauiContext ctx)
    {
        h.SetMauiContext(ctx);
        ((IElement)e).Handler = h;
    }
}
