// Stand-in for WinRT.Interop.InitializeWithWindow (Windows-only interop): binds a store context to
// the window handle that its dialogs would belong to.
using Windows.Services.Store;

namespace WinRT.Interop;

public static class InitializeWithWindow
{
    public static void Initialize(object target, nint hwnd)
    {
        if (target is not StoreContext context)
            throw new InvalidCastException("The target does not take a window handle.");
        context.WindowHandle = hwnd;
    }
}
