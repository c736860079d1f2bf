using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    // This function is used to ensure the WinAppRuntime is loaded without
    // relying on the static import dependency.
    static class NativeMethods
    {
        /// <summary>
        /// The entry point is looked up by its exact name with Unicode marshalling. Failure shows
        /// up in the returned int, and a missing DLL throws DllNotFoundException when first called.
        /// </summary>
        [DllImport("Microsoft.WindowsAppRuntime.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
