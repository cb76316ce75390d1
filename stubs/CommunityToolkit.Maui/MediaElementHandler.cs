// Stand-in for CommunityToolkit.Maui's MediaElement, which is not served here; it plays nothing aloud.
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Handlers;

namespace CommunityToolkit.Maui.Core.Handlers;

/// <summary>A handler with no platform view: the stand-in's playback lives in MediaElement itself.</summary>
public class MediaElementHandler : ViewHandler<MediaElement, object>
{
    public MediaElementHandler() : base(ViewMapper) { }

    protected override object CreatePlatformView() => new();
}
