using System.Runtime.InteropServices;

namespace Galsanex.Wpf.Views;

/// <summary>
/// The shell's touch keyboard host (TipInvocation); created for its ITipInvocation, it starts the
/// touch keyboard when it is not running.
/// </summary>
[ComImport]
[Guid("4ce576fa-83dc-4F88-951c-9d0782b4e376")]
internal class UIHostNoLaunch
{
}
