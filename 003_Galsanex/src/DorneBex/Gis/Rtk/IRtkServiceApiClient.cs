using System;
using System.Threading.Tasks;
using DorneBex.Licensing.Subscription.EventArgs;
using DorneBex.WebApi.Shared.Rtk;
using GARRINIX.Devices;
using Galsanex.Model;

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

        /// <summary>
        /// Ends the running correction session and the receiver's correction stream.
        /// </summary>
        Task StopCorrectionStream();

        /// <summary>
        /// The service's caster sign-in for an activated RTK licence, or null when the service
        /// issues none for it.
        /// </summary>
        Task<RTKServiceCredentials?> GetCredentials(LicenseToken licenseToken);
    }
}
