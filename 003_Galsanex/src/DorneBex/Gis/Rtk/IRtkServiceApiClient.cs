using System;
using System.Threading.Tasks;
using DorneBex.Licensing.Subscription.EventArgs;
using DorneBex.WebApi.Shared.Rtk;
using GARRINIX.Devices;

namespace DorneBex.Gis.Rtk
{
    /// <summary>
    /// Client of the RTK correction service: starts a correction stream for a receiver and reports
    /// the state of the running session.
    /// </summary>
    public interface IRtkServiceApiClient
    {
        /// <summary>
        /// The running correction session, or null when none was started.
        /// </summary>
        RtkSession? ActiveSession { get; }

        /// <summary>
        /// Whether positions are reported in the session's local datum instead of its global one.
        /// </summary>
        bool UseLocalDatum { get; }

        event EventHandler<RtkSessionStateChangedEventArgs> SessionStateChanged;

        Task SetUseLocalDatum(bool useLocalDatum);

        Task StartCorrectionStream(RTKServiceCredentials credentials, IGnssReceiver receiver);
    }
}
