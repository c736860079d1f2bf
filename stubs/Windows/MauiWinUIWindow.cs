// Stand-in for Microsoft.Maui.MauiWinUIWindow (the WinUI window of a MAUI app, Windows-only): the
// platform view of a window, with a handle that is unique per window.
namespace Microsoft.Maui;

public class MauiWinUIWindow
{
    private static long _lastHandle;

    public nint WindowHandle { get; } = (nint)Interlocked.Increment(ref _lastHandle);
}
