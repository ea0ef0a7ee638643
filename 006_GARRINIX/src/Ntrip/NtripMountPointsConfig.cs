/*
 * Keeps the selected NTRIP mount point for a caster. It downloads the caster's source table into a
 * combo box, lets the user pick one name, and saves that choice in a setting store. The
 * constructor registers this object as the caster configuration's MountPoints and subscribes to
 * that configuration's events. As a result, the section is enabled only while the caster settings
 * are valid and have no unsaved changes. Save and Refresh write nothing to the receiver. They, the
 * download and the restore all re-raise IsValidChanged so that dependent sections check the
 * selection again.
 */
using System;
using System.Threading.Tasks;

using LorroMex.IO;
using LorroMex.Logging;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;

using GARRINIX.Properties;

namespace GARRINIX.Ntrip
{
    public class NtripMountPointsConfig : ReceiverConfiguration, IPersistableConfiguration
    {
        public const int NtripMountPointsKey = -2147483646;
        /// <summary>
        /// Setting-store key that OnPersistData writes the selected mount point under and OnRefresh
        /// reads it back from.
        /// </summary>
        public const string MountPointSetting = "ntrip_mountpoint";

        private readonly NtripConfiguration _ntripConfig;
        private readonly ISocketProvider _socketProvider;

        public NtripMountPointsConfig(NtripConfiguration ntripConfig, ISocketProvider socketProvider) : base(NtripMountPointsKey)
        {
            _ntripConfig = ntripConfig;
            _socketProvider = socketProvider;
            _ntripConfig.MountPoints = this;
            DisplayName = Resources.MountPoints;
            DownloadMountPointsButton = new ButtonConfigurationParameter(Resources.DownloadMountPoints, ButtonConfigurationParameter.New(OnDownloadClicked, Resources.Download));
            // Starts with an empty item list; only a successful download fills it.
            MountPointComboBox = new ComboBoxConfigurationParameter(Resources.MountPoint, new List<string>(), ValidateMountPoint, true, true);
            
            Parameters.Add(DownloadMountPointsButton);
            Parameters.Add(MountPointComboBox);
            
            // Sets the initial enabled state; the two handlers subscribed below keep it up to date
            // afterwards.
            IsEnabled = _ntripConfig.IsValid;
            _ntripConfig.IsValidChanged += OnNtripValidChanged;
            _ntripConfig.HasChangesChanged += NtripConfigOnHasChangesChanged;
        }

        public ButtonConfigurationParameter DownloadMountPointsButton { get; }
        public ComboBoxConfigurationParameter MountPointComboBox { get; }

        private void NtripConfigOnHasChangesChanged(object sender, HasChangesArgs args)
        {
            // Enabled only when the caster settings are saved and valid; for example, HasChanges
            // true gives false whatever IsValid is. The change state is also passed on to this
            // section's own listeners.
            IsEnabled = !args.HasChanges && _ntripConfig.IsValid;
            RaiseHasChangesChanged(args.HasChanges);
        }

        private bool ValidateMountPoint(string arg)
        {
            // Null, empty or whitespace-only names are rejected, so the selection becomes valid
            // only once a name has been picked or restored.
            return !string.IsNullOrWhiteSpace(arg);
        }

        public event EventHandler IsValidChanged;

        public void OnNtripValidChanged(object sender, EventArgs e)
        {
            IsEnabled = _ntripConfig.IsValid;
        }

        public bool IsValid
        {
            get
            {
                // True only when every parameter validates, including the combo box that was given
                // ValidateMountPoint as its validator.
                foreach (var p in Parameters)
                {
                    if (!p.Validate())
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public string SelectedMountPoint => MountPointComboBox.Value;

        /// <summary>
        /// Polls the fetch every 250 ms instead of awaiting it directly, so it can give up with a
        /// TimeoutException after 30 s. The table may also come straight from NtripSourceTable's
        /// per-host cache.
        /// </summary>
        private async Task OnDownloadClicked(IGnssReceiver obj)
        {
            obj.Logger.InfoFormatted("Downloading mount points from {0}.{1}.{2}.{3}:{4}",
                _ntripConfig.HostAddress[0], _ntripConfig.HostAddress[1], _ntripConfig.HostAddress[2], _ntripConfig.HostAddress[3], _ntripConfig.Port);
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var fetchTask = NtripSourceTable.Fetch(_ntripConfig.HostAddress, _ntripConfig.Port, _socketProvider, obj.Logger);
            while (!fetchTask.IsCompleted)
            {
                if (timer.ElapsedMilliseconds > 30000)
                {
                    obj.Logger.Error("Fetch mount points is taking longer than expected");
                    throw new TimeoutException("Timeout downloading mount points");
                }

                await Task.Delay(250);
            }

            var mountPoints = await fetchTask;
            // A null table or one without streams leaves the item list as it was, but
            // IsValidChanged is still raised at the end.
            if (mountPoints != null)
            {
                timer.Stop();
                var items = new System.Collections.Generic.List<string>();
                foreach (var mp in mountPoints.Streams)
                {
                    items.Add(mp.MountPoint);
                }
                if (items.Count > 0)
                {
                    obj.Logger.InfoFormatted("Downloaded {0} mount points from {1}.{2}.{3}.{4} in {5} ms", items.Count,
                        _ntripConfig.HostAddress[0], _ntripConfig.HostAddress[1], _ntripConfig.HostAddress[2],
                        _ntripConfig.HostAddress[3], timer.ElapsedMilliseconds);
                    MountPointComboBox.UpdateSelectableItems(items);
                    // An existing selection is kept even if the new list does not contain it; only
                    // an empty selection takes the first downloaded name.
                    if (string.IsNullOrEmpty(SelectedMountPoint))
                    {
                        MountPointComboBox.Value = System.Linq.Enumerable.FirstOrDefault(items);
                    }
                }
            }

            RaiseIsValidChanged();
        }

        /// <summary>
        /// Sends nothing to the receiver; it only re-raises validity so that dependents check the
        /// current selection again.
        /// </summary>
        public override Task Save(IGnssReceiver receiver)
        {
            RaiseIsValidChanged();
            return Task.CompletedTask;
        }

        public override Task Refresh(IGnssReceiver receiver)
        {
            RaiseIsValidChanged();
            return Task.CompletedTask;
        }

        protected virtual void RaiseIsValidChanged()
        {
            // Notifies the combo box first, then the IsValidChanged subscribers.
            MountPointComboBox.RaiseRelatedParameterChanged();
            IsValidChanged?.Invoke(this, EventArgs.Empty);
        }

        public void OnPersistData(ISettingStore settingStorage)
        {
            settingStorage.Save(MountPointSetting, SelectedMountPoint);
        }

        public void OnRefresh(ISettingStore settingStore)
        {
            // Restores the stored name as the value even if it is not among the downloaded items,
            // then re-raises validity.
            MountPointComboBox.Value = settingStore.Get(MountPointSetting);
            RaiseIsValidChanged();
        }   
    }
}
