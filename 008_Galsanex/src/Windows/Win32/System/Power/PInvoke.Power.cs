using System;

namespace Windows.Win32.System.Power;

/// <summary>
/// Flags are combined with bitwise OR when passed to SetThreadExecutionState.
/// </summary>
[Flags]
internal enum EXECUTION_STATE : uint
{
    /// <summary>
    /// Lets the system enter away mode instead of true sleep.
    /// </summary>
    ES_AWAYMODE_REQUIRED = 0x00000040,
    /// <summary>
    ///   <para>Informs the system that the state being set should remain in effect until the next call that uses ES_CONTINUOUS and one of the other state flags is cleared.</para>
    /// </summary>
    ES_CONTINUOUS = 0x80000000,
    /// <summary>
    ///   <para>Forces the display to be on by resetting the display idle timer.</para>
    /// </summary>
    ES_DISPLAY_REQUIRED = 0x00000002,
    /// <summary>
    ///   <para>Forces the system to be in the working state by resetting the system idle timer.</para>
    /// </summary>
    ES_SYSTEM_REQUIRED = 0x00000001,
    /// <summary>
    /// Kept for completeness of the flag set.
    /// </summary>
    ES_USER_PRESENT = 0x00000004,
}
