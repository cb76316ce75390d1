/*
 * Binds WindowsAppRuntime_EnsureIsLoaded by its exact name. Because PreserveSig is true, its Int32
 * result comes back as a number and is not turned into an exception.
 */
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

static class NativeMethods
{
    [DllImport(
        "Microsoft.WindowsAppRuntime.dll",
        EntryPoint = "WindowsAppRuntime_EnsureIsLoaded",
        CharSet = CharSet.Unicode,
        ExactSpelling = true,
        PreserveSig = true
    )]
    internal static extern Int32 WindowsAppRuntime_EnsureIsLoaded();
}
