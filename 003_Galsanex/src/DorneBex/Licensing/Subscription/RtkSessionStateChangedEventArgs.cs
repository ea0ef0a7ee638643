using GARRINIX.Ntrip;

namespace DorneBex.Licensing.Subscription.EventArgs
{
    /// <summary>
    /// Raised when the state of the RTK service session changes; carries the new state.
    /// </summary>
    public class RtkSessionStateChangedEventArgs(NtripState state) : System.EventArgs
    {
        public NtripState State { get; } = state;
    }
}
