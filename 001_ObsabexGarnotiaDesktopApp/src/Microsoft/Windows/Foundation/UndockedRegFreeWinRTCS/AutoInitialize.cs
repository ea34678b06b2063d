/*
 * Publishes the application's base directory in an environment variable, then asks native code to
 * ensure the Windows App Runtime is loaded.
 */
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using System;

    class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            // The variable is set before the native call, so its value is already in place when
            // that call runs.
            System.Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", System.AppContext.BaseDirectory);

            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
