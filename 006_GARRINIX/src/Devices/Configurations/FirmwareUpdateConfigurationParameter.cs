/*
 * Relays a firmware update between the code that requests it and the code that carries it out.
 * RequestUpdate raises UpdateRequested with the chosen file, and UpdateProgress and the Notify
 * methods raise the matching progress, start, completion and error events. It keeps no state, so
 * each method only raises its event and does nothing when nothing is subscribed. The order of
 * calls is left to the callers.
 */
using System;
using LorroMex;
using Galsanex.Model;

namespace GARRINIX.Devices.Configurations
{
    public class FirmwareUpdateConfigurationParameter : ConfigurationParameter
    {
        public event EventHandler<ProgressEventArgs> ProgressUpdated;
        public event EventHandler<EventArgs> UpdateComplete;

        public event EventHandler<ExceptionEventArgs> UpdateError;
        public event EventHandler<FirmwareUpdateRequestedEventArgs> UpdateRequested;
        public event EventHandler<EventArgs> UpdateStarted;

        public FirmwareUpdateConfigurationParameter() : base(ConfigurationParameterType.FirmwareUpdate)
        {
        }

        public void RequestUpdate(string file)
        {
            UpdateRequested?.Invoke(this, new FirmwareUpdateRequestedEventArgs(file));
        }

        public void UpdateProgress(ProgressEventArgs progress)
        {
            ProgressUpdated?.Invoke(this, progress);
        }

        public void NotifyUpdateStarted()
        {
            UpdateStarted?.Invoke(this, EventArgs.Empty);
        }

        public void NotifyUpdateComplete()
        {
            UpdateComplete?.Invoke(this, EventArgs.Empty);
        }

        public void NotifyUpdateError(Exception ex)
        {
            UpdateError?.Invoke(this, new ExceptionEventArgs(ex));
        }
    }
}
