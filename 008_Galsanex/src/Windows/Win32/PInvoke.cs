/*
 * Imports SetThreadExecutionState from KERNEL32 and loads it only from System32. The call sets the
 * thread's execution state flags, which keep the system or display from idling, and returns the
 * previous state.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32.System.Power;

namespace Windows.Win32;
internal static class PInvoke
{
    [DllImport("KERNEL32.dll", EntryPoint = "SetThreadExecutionState", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.1.2600")]
    internal static extern Windows.Win32.System.Power.EXECUTION_STATE SetThreadExecutionState(Windows.Win32.System.Power.EXECUTION_STATE esFlags);

}
