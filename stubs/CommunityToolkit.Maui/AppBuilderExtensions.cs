// Stand-in for CommunityToolkit.Maui's MediaElement, which is not served here; it plays nothing aloud.
using CommunityToolkit.Maui.Core.Handlers;
using CommunityToolkit.Maui.Views;

namespace CommunityToolkit.Maui;

public static class AppBuilderExtensions
{
    /// <summary>Registers the stand-in MediaElement's handler, so that ToHandler can build one.</summary>
    public static MauiAppBuilder UseMauiCommunityToolkitMediaElement(this MauiAppBuilder builder)
    {
        builder.ConfigureMauiHandlers(h => h.AddHandler<MediaElement, MediaElementHandler>());
        return builder;
    }
}
