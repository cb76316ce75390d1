// Stand-in for CommunityToolkit.Maui's MediaElement, which is not served here; it plays nothing aloud.
namespace CommunityToolkit.Maui.Views;

public abstract class MediaSource
{
    public static MediaSource FromFile(string? path) => new FileMediaSource { Path = path };
}

public sealed class FileMediaSource : MediaSource
{
    public string? Path { get; init; }

    public override string ToString() => $"File: {Path}";
}
