/*
 * Enums for NTRIP logging, authentication, stream description and connection state;
 * NtripConnectionState has two values against the seven of NtripState.
 */
namespace GARRINIX.Ntrip
{
    /// <summary>
    /// Values follow declaration order, so Info is 0, Warn is 2 and Rtcm is 6. A test such as level
    /// &gt;= Error therefore also admits Fatal, AdvancedDebug and Rtcm.
    /// </summary>
    public enum LogLevel
    {
        Info,
        Debug,
        Warn,
        Error,
        Fatal,
        AdvancedDebug,
        /// <summary>
        /// Correction data passed through, not a line of text for the log view.
        /// </summary>
        Rtcm
    }

    public enum NTripAuthenticationType
    {
        None,
        Basic,
        Digest
    }

    public enum NTripStreamSolution
    {
        SingleBase,
        Network
    }

    public enum NTripStreamCarrierInfoType
    {
        No,
        L1,
        L1L2
    }

    public enum NtripState
    {
        Inactive,
        Disconnected,
        Connecting,
        CorrectionsApplied,
        Connected,
        Joined,
        PartiallyConnected
    }

    public enum NtripConnectionState
    {
        Disconnected,
        Connected,
    }
}
