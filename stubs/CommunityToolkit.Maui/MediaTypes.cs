// Stand-in for CommunityToolkit.Maui's MediaElement, which is not served here; it plays nothing aloud.
namespace CommunityToolkit.Maui.Core;

public enum MediaElementState { None, Opening, Buffering, Playing, Paused, Stopped, Failed }

public class MediaFailedEventArgs(string errorMessage) : EventArgs
{
    public string ErrorMessage { get; } = errorMessage;
}

public class MediaStateChangedEventArgs(MediaElementState previousState, MediaElementState newState) : EventArgs
{
    public MediaElementState PreviousState { get; } = previousState;
    public MediaElementState NewState { get; } = newState;
}
