/*
 * Drives the NTRIP settings screen: it fills the connection fields from the NTRIP profiles stored
 * as JSON in app settings, keeps a profile pick list in step with them, and records which profile
 * was last chosen. The constructor subscribes to the receiver's NTRIP controller and the pick
 * list, wraps the start button's action, and loads the current profile. Choosing a profile reloads
 * the fields and saves its id. Connecting marks that profile as having connected. LoadNtripProfile
 * is shared by the constructor, the selection handler and the profile page's pop callback, so a
 * flag stops it from running inside itself. Dispose undoes the subscriptions and the start-button
 * wrapping.
 */
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using GARRINIX.Ntrip; using Galsanex.ViewModel.Configuration; using Galsanex.Configuration;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Galsanex.Model;
using Galsanex.ViewModel.Configuration.Parameters;

namespace Galsanex.ViewModel.Configuration
{
    using PickListItem = GARRINIX.Devices.Configurations.PickListItem;
    public class NtripConfigurationsViewModel : MultiConfigurationViewModel
    {
        /// <summary>
        /// True only while LoadNtripProfile runs, so a nested call returns at once instead of
        /// reloading again.
        /// </summary>
        private bool _loadingNtripProfile;
        /// <summary>
        /// Created on first access by NtripProfilePage and reused after that.
        /// </summary>
        private NtripProfilePageItem _ntripProfilePage;
        private readonly NtripConfigurations _ntripConfigurations;
        private NtripProfileConfiguration NtripProfileConfiguration => _ntripConfigurations.NtripProfileConfiguration;
        private NtripConfiguration NtripConfiguration => _ntripConfigurations.NtripConfiguration;
        private PickListParameterViewModel NtripProfilePickList => _ntripConfigurations.NtripProfilePickList;

        private readonly ButtonConfigurationParameter.ButtonAction _startButtonAction;
        /// <summary>
        /// Starts as an empty profile and is replaced on each LoadNtripProfile. The connection
        /// handler reads it for the analytics event.
        /// </summary>
        private NtripProfile _selectedProfile = new();

        public NtripConfigurationsViewModel(NtripConfigurations configurations) : base(configurations.ViewModels,
            configurations.ConfigurationsNavigator, "NTRIP Settings", "Configure an NTRIP correction source")
        {
            _ntripConfigurations = configurations;
            Receiver.NtripController.ConnectionStateChanged += NtripControllerOnConnectionStateChanged;
            Receiver.NtripController.LogStatusChanged += OnNtripControllerLogStatusChanged;
            NtripProfilePickList.PropertyChanged += OnNtripProfileConfigurationChanged;

            // Adds two buttons to the profile pick list. Add opens the profile page with a new,
            // empty profile. Edit opens it with the selected profile.
            NtripProfileConfiguration.NtripProfilePickList.ButtonParts = new List<ButtonPart>()
            {
                new()
                {
                    Purpose = ButtonPartPurpose.Add,
                    AsyncCommandCallback = async () => { await ShowNtripProfilePage(new NtripProfile()); }
                },
                new()
                {
                    Purpose = ButtonPartPurpose.Edit,
                    AsyncCommandCallback = async () =>
                    {
                        // Edit with no profile selected shows a warning and stops, so the page
                        // never opens with a null profile.
                        if (NtripProfileConfiguration.NtripProfilePickList.SelectedItem == null)
                        {
                            await ToastNotification.ShowWarning(
                                "Cannot edit profile. Create a profile before editing");
                            return;
                        }

                        await ShowNtripProfilePage(NtripProfileConfiguration.NtripProfilePickList.SelectedItem?.Item as NtripProfile);
                    }
                }
            };

            // With fewer than two actions, this instance wraps the start action. Index 0 becomes a
            // no-op, and a copy of the original at index 1 runs it and turns any exception into an
            // error toast. Once wrapped the list holds two actions, so another instance built
            // while it is wrapped leaves it alone. When nothing is wrapped, _startButtonAction
            // stays unset, and Dispose checks for that.
            if (_ntripConfigurations.NtripStartConfig.StartButtonParameter.Actions.Count < 2)
            {
                _startButtonAction = _ntripConfigurations.NtripStartConfig.StartButtonParameter.Actions[0];
                _ntripConfigurations.NtripStartConfig.StartButtonParameter.Actions[0] =
                    new ButtonConfigurationParameter.ButtonAction()
                    {
                        Action = receiver => Task.CompletedTask
                    };

                _ntripConfigurations.NtripStartConfig.StartButtonParameter.Actions.Add(
                    _startButtonAction with
                    {
                        Action = async receiver =>
                        {
                            try
                            {
                                await _startButtonAction.Action.Invoke(receiver);
                            }
                            catch (Exception e)
                            {
                                await ToastNotification.ShowError($"Failed to start NTRIP. {e.Message}");
                            }
                        }
                    });
            }

            // Loads the last selected profile, or else the first stored profile, and rebuilds the
            // pick list. Then every parameter is marked validatable.
            LoadNtripProfile(ConfigurationsNavigator);
            ConfigurationsSource.Items.ForEach(x
                => x.ParametersSource.Items.ForEach(y => y.IsValidatable = true));

            // Sets the fields' enabled state from the controller's state at construction. After
            // that, the connection-state handler keeps it in step.
            ToggleFieldsEnabled(_ntripConfigurations.Receiver.NtripController.ConnectionState is NtripConnectionState
                .Disconnected);
        }
        
        private async Task ShowNtripProfilePage(NtripProfile? ntripProfile)
        {
            // Validation on the profile page is turned off before the page is shown. The profile
            // is loaded into the page only after the show command has finished.
            NtripProfilePage.NtripProfileViewModel.SetIsValidatableOnParameters(false);
            await NtripProfilePage.ShowCommand.ExecuteAsync(null);
            NtripProfilePage.NtripProfileViewModel.LoadNtripProfile(ntripProfile);
        }
        
        public NtripProfilePageItem NtripProfilePage => _ntripProfilePage ??=
            new NtripProfilePageItem(ConfigurationsNavigator, Receiver, PopConfigurationPageCallback);

        /// <summary>
        /// Runs when the profile page is popped. It reloads the stored profiles, so a profile added
        /// or edited there shows up in the pick list and the fields.
        /// </summary>
        private Task PopConfigurationPageCallback()
        {
            LoadNtripProfile(ConfigurationsNavigator);
            return Task.CompletedTask;
        }

        /// <summary>
        /// RTCM entries are dropped. Every other entry is logged at debug level and written to the
        /// diagnostics terminal on the UI thread. For example, a message "Connected" at
        /// 14:03:07.250 shows as "14:03:07.250 Connected".
        /// </summary>
        private async void OnNtripControllerLogStatusChanged(object? sender, Tuple<DateTime, GARRINIX.Ntrip.LogLevel, string> logStatusTuple)
        {
            if (logStatusTuple.Item2 is GARRINIX.Ntrip.LogLevel.Rtcm)
            {
                return;
            }
            
            var formattedString = $"{logStatusTuple.Item1:HH:mm:ss.fff} {logStatusTuple.Item3}";
            Logger.LogDebug($"NTRIP {logStatusTuple.Item2}: {formattedString}");
            
            await Application.InvokeOnUIAsync(() =>
                _ntripConfigurations.NtripDiagnosticsConfiguration.NtripTerminal.TerminalDisplayText = formattedString);
        }
        
        private async void NtripControllerOnConnectionStateChanged(object? sender,
            NtripConnectionStateChangedEventArgs e)
        {
            // The fields can only be edited while the state is Disconnected. Connecting, or any
            // other state, locks them.
            ToggleFieldsEnabled(e.NewState is NtripConnectionState.Disconnected);

            if (e.NewState is NtripConnectionState.Connected)
            {
                // On a successful connection, the stored profiles are reread and flagged as having
                // connected with the last selected profile, then saved. SaveLastSelectedProfileId
                // clears this flag again each time a new selection is saved.
                var profiles = ParseNtripProfiles(ConfigurationsNavigator.AppSettings);
                profiles.NtripSuccessfullyConnectedWithLastSelectedProfile = true;
                AppSettings.NtripProfiles = JsonConvert.SerializeObject(profiles);
                await AppSettings.Save();
                
                ConfigurationsNavigator.Analytics.TrackEvent("NTRIP Start", new Dictionary<string, string?>
                {
                    { "Caster Address", _selectedProfile.CasterAddress },
                    { "Spatial Reference ID", _selectedProfile.Srid?.ToString() },
                    { "Spatial Reference Name", _selectedProfile.SridName}
                });
            }
        }

        /// <summary>
        /// Only the first configuration group is affected. Each of its parameters and each of their
        /// button parts is enabled exactly when isDisconnected is true.
        /// </summary>
        private void ToggleFieldsEnabled(bool isDisconnected)
        {
            ConfigurationsSource.Items.First().ParametersSource.Items.ForEach(x =>
            {
                x.ButtonParts.ForEach(y => y.IsEnabled = isDisconnected);
                x.IsEnabled = isDisconnected;
            });
        }
        
        /// <summary>
        /// Returns a new, empty NtripProfiles when the setting is null, empty or whitespace, or
        /// when the JSON deserializes to null. Otherwise it returns the deserialized value.
        /// </summary>
        public static NtripProfiles ParseNtripProfiles(IAppSettings appSettings)
        {
            NtripProfiles? profiles;
            if (!string.IsNullOrWhiteSpace(appSettings.NtripProfiles))
            {
                profiles = JsonConvert.DeserializeObject<NtripProfiles>(appSettings.NtripProfiles);
                if (profiles == null)
                {
                    return new NtripProfiles();
                }
            }
            else
            {
                profiles = new NtripProfiles();
            }

            return profiles;
        }
        
        private async void OnNtripProfileConfigurationChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Acts only on a change of selection, and only when the selection is a profile that is
            // still among the pick list's available items.
            if (e.PropertyName == nameof(NtripProfilePickList.SelectedItem))
            {
                var ntripProfile = NtripProfilePickList?.SelectedItem?.Item as NtripProfile;
                if (ntripProfile != null &&
                    NtripProfilePickList.Parameter.AvailableItems.Contains(NtripProfilePickList.SelectedItem))
                {
                    NtripProfilePickList.CommitChanges();
                
                    // The pick list is not rebuilt here, because the change came from the pick
                    // list itself. The id is saved only when LoadNtripProfile returns true, which
                    // it does not when a load is already running or when the chosen profile's id
                    // equals the stored last id.
                    var success = LoadNtripProfile(ConfigurationsNavigator, ntripProfile, false);
                    if (success)
                    {
                        try
                        {
                            await SaveLastSelectedProfileId(ntripProfile.Id);
                        }
                        catch (Exception)
                        {
                            // SaveLastSelectedProfileId has already logged the error and shown it.
                        }
                    }
                }
            }
        }
        
        public IGnssReceiver Receiver => _ntripConfigurations.Receiver;

        /// <summary>
        /// True only for a receiver that implements INtripDevice and whose controller is
        /// connecting, connected or applying corrections. Any state not listed throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public bool IsNtripEnabled => Receiver is INtripDevice ntripDevice &&
                                      ntripDevice.NtripController.State switch
                                      {
                                          NtripState.Disconnected or NtripState.Inactive => false,
                                          NtripState.Connecting or
                                              NtripState.CorrectionsApplied or
                                              NtripState.Connected => true,
                                          _ => throw new ArgumentOutOfRangeException()
                                      };

        public bool LoadNtripProfile(IConfigurationsPageNavigator navigator,
            NtripProfile? selectedProfile = null, bool reloadAvailableItems = true)
        {
            if (_loadingNtripProfile)
            {
                return false;
            }

            _loadingNtripProfile = true;
            try
            {
                Logger.LogDebug("LoadNtripProfile running");
                var ntripProfiles = navigator.AppSettings.DeserializeNtripSettings();

                _selectedProfile = new NtripProfile();
                // The result is false only when a last id is stored and equals the given profile's
                // id. With no profile given and a last id stored, null compares unequal, so the
                // result is true.
                var successfullyConnectedWithLastProfile = ntripProfiles.LastSelectedProfileId == null ||
                                                           ntripProfiles.LastSelectedProfileId != selectedProfile?.Id;
                // Picks the profile in this order: the stored last profile when none is given and
                // that id still exists, then the given profile, then the first stored profile. If
                // none applies, an empty profile is kept, and the fields below get blank text and
                // SendGga true.
                if (selectedProfile == null && ntripProfiles.LastSelectedProfileId != null &&
                    ntripProfiles.Profiles.Any(x => x.Id == ntripProfiles.LastSelectedProfileId.Value))
                {
                    _selectedProfile = ntripProfiles.Profiles
                        .First(x => x.Id == ntripProfiles.LastSelectedProfileId.Value);
                }
                else if (selectedProfile != null)
                {
                    _selectedProfile = selectedProfile;
                }
                else if (ntripProfiles.Profiles.Count > 0)
                {
                    _selectedProfile = ntripProfiles.Profiles.First();
                }

                // The pick list is rebuilt from the stored profiles. It selects the item whose
                // profile id matches the chosen profile, else the first item, else null.
                if (reloadAvailableItems)
                {
                    var pickListItems = ntripProfiles.Profiles.Select(x => new PickListItem(x, x.ProfileName)).ToList();
                    NtripProfileConfiguration.NtripProfilePickList.SetAvailableItems(pickListItems);

                    NtripProfileConfiguration.NtripProfilePickList.SelectedItem = pickListItems.FirstOrDefault(x =>
                        x.Item is NtripProfile ntripProfile && ntripProfile.Id == _selectedProfile.Id) ??
                        pickListItems.FirstOrDefault();
                }

                NtripConfiguration.CasterParameter.Value = _selectedProfile.CasterAddress ?? string.Empty;
                NtripConfiguration.PortParameter.Value = _selectedProfile.Port ?? string.Empty;
                NtripConfiguration.UsernameParameter.Value = _selectedProfile.Username ?? string.Empty;
                NtripConfiguration.PasswordParameter.Value = _selectedProfile.Password ?? string.Empty;
                NtripConfiguration.SendGgaParameter.IsChecked = _selectedProfile.SendGga ?? true;
                var mountPoint = _selectedProfile.MountPoint ?? string.Empty;
                // The mount point's choices are cut down to the single stored value, which may be
                // empty, before Value is set. This keeps the value among its selectable items.
                NtripConfiguration.MountPointParameter.UpdateSelectableItems(new List<string>
                {
                    mountPoint
                });
                NtripConfiguration.MountPointParameter.Value = mountPoint;

                NtripProfileConfiguration.NtripConfigurationDisplayText.DisplayText = _selectedProfile.ToString();

                // Refreshes every parameter in every group so the views show the values just
                // assigned.
                ResetViewModels();
                return successfullyConnectedWithLastProfile;
            }
            finally
            {
                _loadingNtripProfile = false;
            }
        }

        private void ResetViewModels()
        {
            ConfigurationsSource.Items.ForEach(x => x.ParametersSource.Items.ForEach(y => y.Refresh()));
        }

        /// <summary>
        /// Does nothing here. Profile choices are saved by SaveLastSelectedProfileId and by the
        /// connection handler.
        /// </summary>
        public override Task SaveAsync()
        {
            return Task.CompletedTask;
        }
        
        public async Task SaveLastSelectedProfileId(Guid lastSelectedProfileId)
        {
            try
            {
                var ntripProfiles = ParseNtripProfiles(ConfigurationsNavigator.AppSettings);

                // Commits pending changes on every parameter in every group before the profiles
                // are written back.
                ConfigurationsSource.Items.ForEach(x => x.ParametersSource.Items.ForEach(y => y.CommitChanges()));

                ntripProfiles.LastSelectedProfileId = lastSelectedProfileId;
                ntripProfiles.NtripSuccessfullyConnectedWithLastSelectedProfile = false;
                AppSettings.NtripProfiles = JsonConvert.SerializeObject(ntripProfiles);
                await AppSettings.Save();
            }
            catch (Exception e)
            {
                // Logs the error and shows it as a toast, then rethrows. The selection handler
                // relies on this and ignores the exception.
                Logger.LogError(e, e.Message);
                await ToastNotification.ShowError($"Error saving NTRIP settings. {e.Message}");
                throw;
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Unsubscribes only when the first parameter of the first configuration is a
            // StringParameterViewModel.
            if (Configurations.First().Parameters.First() is StringParameterViewModel ntripProfile)
            {
                ntripProfile.PropertyChanged -= OnNtripProfileConfigurationChanged;
            }
            Receiver.NtripController.ConnectionStateChanged -= NtripControllerOnConnectionStateChanged;
            Receiver.NtripController.LogStatusChanged -= OnNtripControllerLogStatusChanged;
            // The original start action is put back at index 0, and the wrapping copy at index 1
            // is removed, leaving the list as it was found.
            // This only happens when this instance wrapped the action.
            if (_startButtonAction.Action is not null)
            {
                _ntripConfigurations.NtripStartConfig.StartButtonParameter.Actions[0] = _startButtonAction;
                if (_ntripConfigurations.NtripStartConfig.StartButtonParameter.Actions.Count > 1)
                {
                    _ntripConfigurations.NtripStartConfig.StartButtonParameter.Actions.RemoveAt(1);
                }
            }
        }
    }
}
