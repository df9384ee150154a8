/*
 * Hooks Windows App SDK setup into module initialization, so the runtime loader is reached before
 * other code in this assembly runs.
 */
using System.Reflection;

namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
#pragma warning disable CS1591        // Ignore warning "Missing XML comment for publicly visible type or member".

    internal class AutoInitialize
    {
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InitializeWindowsAppSDK()
        {
            Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
        }
    }
}
