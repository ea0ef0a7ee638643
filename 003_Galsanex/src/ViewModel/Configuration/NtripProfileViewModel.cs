/*
 * Edits one saved NTRIP profile as a page of configuration parameters, keeping every profile in
 * app settings as a single JSON string. LoadNtripProfile copies a profile's fields into the shared
 * parameter objects held by ProfileConfigurations. InternalSave later reads those parameters back,
 * merges them into the deserialized profile list by Id, and writes the whole list again. The mount
 * point field gets edit and download buttons, and the profile name gets a delete button that
 * removes the entry by Id and pops the page. Recent SRID options are filtered so that projected
 * coordinate systems are dropped.
 */
using Galsanex.ViewModel;
using GARRINIX.CoordinateSystems; using Galsanex.Data;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using GARRINIX.Ntrip; using Galsanex.ViewModel.Configuration; using Galsanex.Configuration;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ProjNet.CoordinateSystems;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.ViewModel.Configuration.Parameters;

namespace Galsanex.ViewModel.Configuration
{
	public class NtripProfileViewModel : MultiConfigurationViewModel
	{
		/// <summary>
		/// Re-entrancy guard: a call to LoadNtripProfile made while a load is already assigning
		/// values returns immediately without doing anything.
		/// </summary>
		private bool _loadingNtripProfile;
		/// <summary>
		/// Set by LoadNtripProfile; its Id is the key InternalSave and DeleteProfile use to find
		/// the stored entry, so a profile must be loaded before saving or deleting.
		/// </summary>
		private NtripProfile _selectedProfile;

		public NtripConfiguration NtripConfiguration => ProfileConfigurations.NtripConfiguration;

		public NtripProfileEntryConfiguration ProfileEntryConfiguration => ProfileConfigurations.ProfileEntryConfiguration;

		public IGnssReceiver Receiver => ProfileConfigurations.Receiver;

		public ComboBoxParameterViewModel SridConfig => ProfileConfigurations.SridConfig;

		public NtripProfileViewModel(NtripProfileConfigurations configurations, Func<Task> popConfigurationCallback)
			: base(configurations.AllConfigurations, configurations.ConfigurationsNavigator, "Ntrip Profile", "Setup NTRIP credentials under a profile name", popConfigurationCallback)
		{
			ProfileConfigurations = configurations;

			ProfileEntryConfiguration.NtripProfileName.ButtonParts = new List<ButtonPart>() { new ButtonPart() { Purpose = ButtonPartPurpose.Delete, AsyncCommandCallback = DeleteButtonCommandCallback } };

			// The standalone download button is hidden, but its action is still invoked by the
			// Download button part below.
			NtripConfiguration.DownloadMountPointsButton.IsVisible = false;

			NtripConfiguration.MountPointParameter.ButtonParts = new List<ButtonPart>()
			{
				new ButtonPart()
				{
					Purpose = ButtonPartPurpose.Edit,
					AsyncCommandCallback = async () =>
					{
						// ValidateInput is passed as the validator; it returns an error message
						// for blank or whitespace input and null otherwise.
						TextInputMessage message = new TextInputMessage("Mount Point", string.Empty, ValidateInput, "Manually Enter Mount Point", "Enter mount point manually");
						string result = await message.GetTextFromUser();

						if (message.IsOkSelected)
						{
							AddMountPointManually(result);
						}
					}
				},
				new ButtonPart()
				{
					Purpose = ButtonPartPurpose.Download,
					AsyncCommandCallback = async () =>
					{
						ProgressMessage progress = new ProgressMessage();
						try
						{
							await progress.Show();

							List<ConfigurationParameterViewModel> selectedParameterViewModels = GetParameterViewModels(NtripConfiguration.CasterParameter, NtripConfiguration.PortParameter);
							// Only the caster and port view models are checked, so invalid values
							// in other fields do not block a download.
							if (!selectedParameterViewModels.All(x => x.IsValid))
							{
								await Application.InvokeOnUIAsync(() =>
								{
									selectedParameterViewModels.ForEach(y => y.ValidateAllProperties());
								});

								await ToastNotification.ShowError("Please enter valid Caster Address and Port to download Mountpoints");
								return;
							}

							// Saves with validation skipped, so the stored profile holds the
							// current caster and port before the download action runs against
							// Receiver.
							await InternalSave(true);

							ButtonConfigurationParameter.ButtonAction downloadAction = NtripConfiguration.DownloadMountPointsButton.Actions.First();
							await downloadAction.Action(Receiver);

							// Picks the first downloaded mount point, or null when the list is
							// empty, then runs a full validated save.
							NtripConfiguration.MountPointParameter.Value = NtripConfiguration.MountPointParameter.SelectableItems.FirstOrDefault();
							await SaveAsync();
						}
						catch (Exception ex)
						{
							await ToastNotification.ShowError("Error attempting download: " + ex.Message);
						}
						finally
						{
							// Placed in finally so the progress display closes after success, an
							// early validation return, or an error alike.
							await progress.Hide();
						}
					}
				},
			};
		}

		private List<ConfigurationParameterViewModel> GetParameterViewModels(params ConfigurationParameter[] configurationParameters)
		{
			// Matching is by reference, so only view models wrapping the exact parameter instances
			// passed in are returned, searched across every configuration page.
			return ConfigurationsSource.Items.SelectMany(x => x.ParametersSource.Items).Where(x => configurationParameters.Any(y => ReferenceEquals(y, x.Parameter))).ToList();
		}

		public NtripProfileConfigurations ProfileConfigurations { get; set; }

		private string ValidateInput(string arg)
		{
			if (string.IsNullOrWhiteSpace(arg))
			{
				return "Mount Point Required";
			}
			return null;
		}

		public void LoadNtripProfile(NtripProfile ntripProfile)
		{
			if (_loadingNtripProfile) return;
			_loadingNtripProfile = true;
			_selectedProfile = ntripProfile;

			try
			{
				Logger.LogDebug("LoadNtripProfile running");

				// Null profile fields fall back to empty strings, SendGga defaults to true, and a
				// missing SRID becomes 0 with the name "unspecified".
				ProfileEntryConfiguration.NtripProfileName.Value = _selectedProfile.ProfileName;
				NtripConfiguration.CasterParameter.Value = _selectedProfile.CasterAddress ?? string.Empty;
				NtripConfiguration.PortParameter.Value = _selectedProfile.Port ?? string.Empty;
				NtripConfiguration.UsernameParameter.Value = _selectedProfile.Username ?? string.Empty;
				NtripConfiguration.PasswordParameter.Value = _selectedProfile.Password ?? string.Empty;
				NtripConfiguration.SendGgaParameter.IsChecked = _selectedProfile.SendGga ?? true;
				SridConfig.Parameter.Value = SpatialReferenceConfigurationViewModel.ToSridListItem(_selectedProfile.Srid ?? 0, _selectedProfile.SridName ?? "unspecified");

				// Required so we can set the value
				string mountPoint = _selectedProfile.MountPoint;
				List<string> mountPointItems = new List<string>();
				// A blank stored mount point leaves the selectable list empty and sets the value
				// to null instead of an empty string.
				if (!string.IsNullOrWhiteSpace(mountPoint))
				{
					mountPointItems.Add(mountPoint);
				}

				NtripConfiguration.MountPointParameter.UpdateSelectableItems(mountPointItems);
				NtripConfiguration.MountPointParameter.Value = string.IsNullOrWhiteSpace(mountPoint) ? null : mountPoint;

				// Refreshes each parameter view model so that what is displayed matches the newly
				// assigned parameter values.
				ResetViewModels();
			}
			finally
			{
				_loadingNtripProfile = false;
				// Runs in finally, so the guard is cleared and validation is enabled on every
				// parameter even if an assignment throws.
				SetIsValidatableOnParameters(true);
			}
		}

		public void SetIsValidatableOnParameters(bool isValidatable)
		{
			ConfigurationsSource.Items.ForEach(x => x.ParametersSource.Items.ForEach(y => y.IsValidatable = isValidatable));
		}

		private void ResetViewModels()
		{
			ConfigurationsSource.Items.ForEach(x => x.ParametersSource.Items.ForEach(y => y.Refresh()));
		}

		public override async Task SaveAsync()
		{
			await InternalSave(skipValidationCheck: false);
		}

		public async Task InternalSave(bool skipValidationCheck = false)
		{
			try
			{
				if (!skipValidationCheck && !Configurations.All(x => x.Parameters.All(y => y.IsValid)))
				{
					// The IsValid value is read on the UI thread only for its side effect, and the
					// result is discarded; nothing is saved on this path.
					await Application.InvokeOnUIAsync(() => Configurations.ForEach(x => x.Parameters.ForEach(y => _ = y.IsValid)));
					return;
				}

				NtripProfiles savedProfileEntry;
				if (!string.IsNullOrWhiteSpace(AppSettings.NtripProfiles))
				{
					// A JSON value that deserializes to null also falls back to a new, empty
					// profile list.
					savedProfileEntry = JsonConvert.DeserializeObject<NtripProfiles>(AppSettings.NtripProfiles) ?? new NtripProfiles();
				}
				else
				{
					savedProfileEntry = new NtripProfiles();
				}

				foreach (ConfigurationViewModel configurationViewModel in Configurations)
				{
					// Every parameter commits its pending changes before its value is read below.
					configurationViewModel.Parameters.ForEach(x => x.CommitChanges());
				}

				// The stored copy with the same Id is updated in place; if there is none, the
				// loaded profile object itself is updated and appended later.
				NtripProfile selectedProfile = savedProfileEntry.Profiles.FirstOrDefault(x => x.Id == _selectedProfile.Id) ?? _selectedProfile;

				selectedProfile.ProfileName = ProfileEntryConfiguration.NtripProfileName.Value;
				savedProfileEntry.LastSelectedProfileId = selectedProfile.Id;

				selectedProfile.CasterAddress = NtripConfiguration.CasterParameter.Value;
				selectedProfile.Port = NtripConfiguration.PortParameter.Value;
				selectedProfile.Username = NtripConfiguration.UsernameParameter.Value;
				selectedProfile.Password = NtripConfiguration.PasswordParameter.Value;
				selectedProfile.SendGga = NtripConfiguration.SendGgaParameter.IsChecked;

				(int srid, string sridName) = SpatialReferenceConfigurationViewModel.ParseSridListItem(SridConfig.Value);
				// SRID 0 or WGS84 is stored as null, and LoadNtripProfile reads that back as 0
				// "unspecified". Any other SRID keeps both its number and its name.
				if (srid == 0 || srid == SpatialReferenceDirectory.Wgs84Srid)
				{
					selectedProfile.Srid = null;
					selectedProfile.SridName = null;
				}
				else
				{
					selectedProfile.Srid = srid;
					selectedProfile.SridName = sridName;
				}

				ComboBoxConfigurationParameter mpp = NtripConfiguration.MountPointParameter;
				selectedProfile.MountPoint = mpp.Value;

				// A profile is appended only when no stored entry shares its Id, so repeated saves
				// of the same profile do not create duplicates.
				if (savedProfileEntry.Profiles.All(x => x.Id != selectedProfile.Id))
				{
					savedProfileEntry.Profiles.Add(selectedProfile);
				}

				AppSettings.NtripProfiles = JsonConvert.SerializeObject(savedProfileEntry);
				await AppSettings.Save();

				// When Srid is null, the nullable ToString gives an empty string. The tracked
				// fields are the caster address and SRID, not the credentials.
				Application.TrackEvent("Save Ntrip Profile", new Dictionary<string, string>
				{
					{ "CasterAddress", selectedProfile.CasterAddress },
					{ "Srid", selectedProfile.Srid.ToString() },
					{ "SridName", selectedProfile.SridName }
				});
			}
			catch (Exception ex)
			{
				// The error is logged and shown, then rethrown, so the download button's own catch
				// also reports it.
				Logger.LogError(ex, ex.Message);
				await ToastNotification.ShowError("Error saving NTRIP settings. " + ex.Message);

				// rethrow exception to get proper stack trace
				throw;
			}
		}

		public void AddMountPointManually(string mountPoint)
		{
			// The NtripConfiguration page is located, and its mount point view model is taken by
			// position, as index 6 of that page's Parameters.
			ReceiverConfigurationViewModel receiverVM = Configurations
				.Select(x => x as ReceiverConfigurationViewModel)
				.FirstOrDefault(x => x.Configuration is NtripConfiguration);
			ComboBoxParameterViewModel mp = receiverVM?.Parameters[6] as ComboBoxParameterViewModel;
			mp.Value = mountPoint;
		}

		private async Task DeleteButtonCommandCallback()
		{
			// Only the "Yes, Delete" action runs DeleteProfile; Cancel does nothing.
			await UserNotification.ShowNormal("Delete selected profile?", "Delete Profile",
				NotificationAction.ForAction(() => DeleteProfile(ConfigurationsNavigator.AppSettings), "Yes, Delete", true),
				NotificationAction.NoOp("Cancel"));
		}

		private async Task DeleteProfile(IAppSettings appSettings)
		{
			// Null, blank, or null-deserializing settings give an empty list, in which case Remove
			// finds nothing to remove.
			NtripProfiles savedProfileEntry = (string.IsNullOrWhiteSpace(appSettings.NtripProfiles) ? null : JsonConvert.DeserializeObject<NtripProfiles>(appSettings.NtripProfiles)) ?? new NtripProfiles();

			// Remove returns false when no stored profile has the loaded Id; settings are then
			// left unchanged, but the page is still popped below.
			if (savedProfileEntry.Profiles.Remove(savedProfileEntry.Profiles.FirstOrDefault(x => x.Id == _selectedProfile.Id)))
			{
				// The last selected Id moves to the first remaining profile, or becomes null when
				// no profiles remain.
				savedProfileEntry.LastSelectedProfileId = savedProfileEntry.Profiles.FirstOrDefault()?.Id;

				appSettings.NtripProfiles = JsonConvert.SerializeObject(savedProfileEntry);
				await appSettings.Save();
			}

			await ConfigurationsNavigator.PopConfigurationPage();
		}

		public async Task RefreshRecentSridList()
		{
			// FilterRecentSridOptions is passed as the filter applied to the recent SRID list.
			await SpatialReferenceConfigurationViewModel.TryLoadRecentSridOptions(SridConfig, Application.Ioc.Get<ICoordinateSystemsCache>(), Logger, null, FilterRecentSridOptions);
		}

		private async Task<IEnumerable<IRecentSridInfo>> FilterRecentSridOptions(IEnumerable<IRecentSridInfo> recentOptions)
		{
			ICoordinateSystemsCache sridCache = Application.Ioc.Get<ICoordinateSystemsCache>();
			if (sridCache == null)
			{
				// Without a coordinate systems cache, every recent option is returned unfiltered.
				return recentOptions;
			}

			List<IRecentSridInfo> filtered = new List<IRecentSridInfo>();

			foreach (IRecentSridInfo option in recentOptions)
			{
				CoordinateSystem cs = await sridCache.Lookup(option.Srid, false).ConfigureAwait(false); // We don't check for existence, since corrected SRID might be cached already.
				// An option whose lookup returns null is kept, because null is not a
				// ProjectedCoordinateSystem; only projected systems are dropped.
				if (cs is not ProjectedCoordinateSystem)
				{
					filtered.Add(option);
				}
			}

			return filtered;
		}
	}
}
