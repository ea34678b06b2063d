/*
 * Hooks module load through ModuleInitializer and calls AccessWindowsAppSDK, so runtime setup
 * happens before other code in this assembly is used.
 */
namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    using System.Runtime.CompilerServices;
    using Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

    class AutoInitialize
    {
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InitializeWindowsAppSDK()
        {
            Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
        }
    }
}
