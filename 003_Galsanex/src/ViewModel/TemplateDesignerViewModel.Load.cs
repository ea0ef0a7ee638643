/*
 * Loads a template into the designer from one of three sources chosen by the message: an existing
 * database, a template object passed in, or a basic built-in template for a new design. For an
 * existing database without advanced features, a user who cannot edit templates is warned and the
 * message is hidden. Each successful path then records an indented JSON snapshot, clears the
 * unsaved flag and refreshes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData; using Galsanex.Storage;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;

namespace Galsanex.ViewModel
{
	public partial class TemplateDesignerViewModel : ScreenViewModel<TemplateDesignerMessage>, IRecordTypeTreeEditor, ITabItem
	{
		public async Task Load(TemplateDesignerMessage message)
		{
			// Branch order sets priority: DatabaseToEdit wins when both it and TemplateToEdit are
			// set.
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

					// Comparing with != true means a missing storage, a missing user or a false
					// result all deny editing.
					if (dataStorage?.CurrentUser?.Role.CanEditTemplate() != true)
					{
						Logger.LogWarning("Admin required to edit template");
						await ToastNotification.Show(StringResources.TemplateDesigner_OnlyAdminsCanEdit, null, NotificationSeverity.Warning);
						await message.Hide();
						// Returning here skips the snapshot and refresh, although Template has
						// already been assigned.
						return;
					}
				}
			}
			else if (message.TemplateToEdit != null)
			{
				// Loading a custom template that is currently being developed by MobileCustomize
				var loader = await ProgressMessage.ShowAsync(StringResources.TemplateDesigner_LoadingTemplate, null, true);

				try
				{
					Logger.LogDebug("Loading file based template to edit");

					// Load on a background thread since this often contains a lot of objects to register
					await Task.Run(() => TemplateManager.Load(message.TemplateToEdit));

					Template = message.TemplateToEdit;
					HeaderText = string.Format(StringResources.Common_EditTemplateFormat, Template.TemplateInfo.Name);
				}
				finally
				{
					// The finally block hides the loader even when loading throws.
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
				// ConfigureAwait(false) lets the remaining steps resume off the calling context.
				await EditDetails().ConfigureAwait(false);
			}

			InvalidateSubHeaderText();
			// The snapshot is taken after every branch, so the freshly loaded template counts as
			// unchanged.
			_savedTemplate = Template.Serialize(Formatting.Indented);
			_hasUnsavedChanges = false;

			await Refresh(false);
		}

	}
}
