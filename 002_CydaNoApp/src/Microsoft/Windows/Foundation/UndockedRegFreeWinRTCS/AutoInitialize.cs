/*
 * Publishes the app's base directory and process id as environment variables, then asks native
 * code to make sure the Windows App runtime is loaded.
 */
using System;
using System.Runtime.CompilerServices;
using System.Globalization;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            // Publish the application's base directory and process id for the runtime.
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
            // Invariant culture keeps the id in plain digits whatever the user's locale.
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY_PID", Environment.ProcessId.ToString(CultureInfo.InvariantCulture));

            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
