using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.DataSync.ConditionalLogic.Visitors;
using DorneBex.DataSync.Model;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Input;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.MobileCustomize;
using Galsanex.Properties;

namespace Galsanex.ViewModel
{
	public partial class TemplateDesignerViewModel : ScreenViewModel<TemplateDesignerMessage>, IRecordTypeTreeEditor, ITabItem
	{
		public async Task Load(TemplateDesignerMessage message)
		{
			if (message.DatabaseToEdit != null)
			{
				// Open existing template
				Logger.LogDebug($"Editing existing database template '{message.DatabaseToEdit}'");
				// Load the template from the database, either from file or from server if editing a database                     
				Template = await TemplateManager.Load(message.DatabaseToEdit);
				HeaderText = string.Format(StringResources.EditFormat, message.DatabaseToEdit.Name);

				if (AllowAdvancedFormFeatures)
				{
					Logger.LogInformation($"Advanced recordType editing has been enabled. No login will be required");
				}
				else if (TemplateManager.IsDataStorageActive)
				{
					Logger.LogInformation("Editing an existing database schema");
					var dataStorage = TemplateManager.GetDataStorage();

					// A missing data storage, missing user or role that cannot edit all count as
					// no permission; only an explicit true lets editing continue.
					if (dataStorage?.CurrentUser?.Role.CanEditTemplate() != true)
					{
						Logger.LogWarning("Admin required to edit template");
						await ToastNotification.Show(StringResources.TemplateDesigner_OnlyAdminsCanEdit, null, NotificationSeverity.Warning);
						await message.Hide();
						// Returning here skips the snapshot and refresh, so the screen is hidden
						// with no template state prepared.
						return;
					}
				}
			}
			else if (message.TemplateToEdit != null)
			{
				// Loading a custom template that is currently being developed by MobileCustomize
				var loader = await ProgressMessage.ShowAsync(StringResources.TemplateDesigner_LoadingTemplate, null, true);

				// The finally block hides the progress message even when loading throws, so the
				// spinner never stays on screen.
				try
				{
					Logger.LogDebug("Loading file based template to edit");

					// Load on a background thread since this often contains a lot of objects to register
					await Task.Run(() => TemplateManager.Load(message.TemplateToEdit));

					// Template is only assigned after TemplateManager has finished loading it, so
					// a failed load leaves the previous value in place.
					Template = message.TemplateToEdit;
					HeaderText = string.Format(StringResources.Common_EditTemplateFormat, Template.TemplateInfo.Name);
				}
				finally
				{
					await loader.Hide();
				}
			}
			else
			{
				// Opening template designer for a brand new database
				Logger.LogInformation("Loading default template for new template design");
				Template = ReservedTemplates.GetBasicTemplate();
				await TemplateManager.Load(Template);
				HeaderText = StringResources.TemplateDesigner_NewTemplate;
				IsNew = true;
				// New templates open the details editor straight away, after the basic template
				// has been registered with TemplateManager.
				await EditDetails().ConfigureAwait(false);
			}

			InvalidateSubHeaderText();
			// Snapshot of the just-loaded template; later edits are compared against this text to
			// detect unsaved changes, so it must be taken after every branch has set Template.
			_savedTemplate = Template.Serialize(Formatting.Indented);
			_hasUnsavedChanges = false;

			await Refresh(false);
		}

		public override async Task PreLoad(TemplateDesignerMessage message)
		{
			IsBusy = true;
			await base.PreLoad(message).ConfigureAwait(false);
			_pendingDeleteConfirmation = null;
			_userAccessService.UserAccessUpdated += OnUserAccessUpdated;

			// The preview banner is shown at most once; the null check stops repeated PreLoad
			// calls from stacking banners and navigation handlers.
			if (_userAccessService.UserAccessLevel < UserAccessLevel.Edit && _userAccessBannerNotification == null)
			{
				_userAccessBannerNotification = await BannerNotification.ShowWarning(StringResources.License_TemplateEditPreview, NotificationAction.NoOp("Dismiss"));
				ScreenChangerHub.PreviewShowScreenRequested += PreviewShowScreenRequested;
			}

			OnPropertyChanged(nameof(ShowTemplateOverflowMenu));
			await App.InvokeOnUIAsync(BuildOverflowMenu).ConfigureAwait(false);

			// On a reshow with a template already present, Load is skipped, which keeps unsaved
			// edits and the saved snapshot intact.
			if (message.IsReshow && Template != null)
			{
				Logger.LogDebug("Template was already loaded previously");
				IsBusy = false;
				return;
			}

			try
			{
				await Load(message).ConfigureAwait(false);

				// Detect when templates have been updated since the last load so we can update the UI
				TemplateManager.DataChanged += OnTemplateDataChanged;

				await _projectHierarchyTab.Load();

				App.TrackEvent("TemplateDesign", new Dictionary<string, string>()
				{
					{ "Active Project", TemplateManager.IsDataStorageActive.ToString() },
					{ "Template Name", Template?.TemplateInfo.Name }
				});
			}
			catch (CorruptTemplateException ex)
			{
				Logger.LogWarning(ex, "Failed to load template designer");

				await UserNotification.ShowWarning(StringResources.TemplateDesigner_CorruptTemplateMessage, StringResources.TemplateDesigner_FailedToLoadTemplate,
					NotificationAction.ForAction(() => Repair(ex), StringResources.TemplateDesigner_Repair, true),
					NotificationAction.ForAction(CancelLoad, StringResources.Cancel, true));
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, "Failed to load template designer");

				await UserNotification.ShowError($"{StringResources.TemplateDesigner_TemplateFailedToLoad}{Environment.NewLine}{ex.Message}", StringResources.TemplateDesigner_FailedToLoadTemplate);

				// Message may be null if the base PreLoad did not set it; hiding closes the
				// designer after an unrecoverable load error.
				if (Message != null)
				{
					await Message.Hide();
				}
			}
			finally
			{
				// IsBusy is cleared on every path, including the early reshow return above.
				IsBusy = false;
			}
		}
	}
}
