/*
 * Rebuilds the designer's record type tree from the current template, saves template edits to a
 * JSON file, repairs corrupt templates and opens the template details dialog. Refresh can first
 * re-export the template, then indexes the top-level forms by ID, sorts them and fills
 * AllRecordTypes. SaveTemplateChanges exports from Storage, writes the file, stores a serialized
 * snapshot, clears the unsaved flag and then calls Refresh. RepairTemplate handles two corruption
 * kinds, deleting orphaned record types or cutting a parent loop through RemoveCircularReference,
 * and then reloads through Load.
 */
using System.Text;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Galsanex.Data;
using DynamicData;
using static Galsanex.Properties.StringResources;

namespace Galsanex.ViewModel;

#nullable enable
/// <summary>
/// Provides designer functionality
/// </summary>
public partial class TemplateDesignerViewModel
	: ScreenViewModel<TemplateDesignerMessage>, IRecordTypeTreeEditor
{
	/// <summary>
	/// Refreshes the record type tree in the view
	/// </summary>
	/// <param name="updateTemplate">If <see langword="true"/>, reloads the active template before refreshing the record type tree</param>
	public async Task Refresh(bool updateTemplate = false)
	{
		if (updateTemplate)
		{
			Logger.LogInformation("Refreshing active template");
			// The export comes from the data storage when it is active, otherwise from the
			// template manager itself.
			Template = TemplateManager.IsDataStorageActive
				? await TemplateManager.GetDataStorage().ExportTemplate()
				: await TemplateManager.ExportTemplate();
		}
		else
		{
			Logger.LogDebug("Refreshing recordType-tree");
		}

		// Subsections get no tree item of their own; only top-level forms are listed.
		List<RecordTypeTreeItemViewModel> formList = [.. Template.Forms.Where(f => !f.IsSubsection).Select(f => new RecordTypeTreeItemViewModel(f, this))];

		try
		{
			// ToDictionary throws on a repeated Id, so _formDictionary then keeps its previous
			// value while the rest of the method still runs on formList.
			_formDictionary = formList.ToDictionary(f => f.Key.Id);
		}
		catch (ArgumentException ex)
		{
			Logger.LogError(ex, ex.Message);

			// Takes every item whose Id occurs more than once; with IDs A, B, A both A items are
			// kept, and the user message names the first and last of them.
			RecordTypeTreeItemViewModel[] dupForms = [.. formList.GroupBy(f => f.Key.Id).Where(g => g.Count() > 1).SelectMany(r => r)];

			StringBuilder messageBuilder = new();
			messageBuilder.AppendLine("Duplicate recordType IDs: ");
			foreach (RecordTypeTreeItemViewModel f in dupForms)
			{
				messageBuilder.AppendLine($"{f.Text} ID: {f.Key.Id}");
			}

			Logger.LogError(messageBuilder.ToString());

			await UserNotification.ShowError(string.Format(TemplateDesigner_DuplicateRecordTypeIds, dupForms?.FirstOrDefault()?.Text, dupForms?.LastOrDefault()?.Text),
				TemplateDesigner_InvalidTemplate);

			await Message.Hide();
		}

		foreach (RecordTypeTreeItemViewModel f in formList)
		{
			// Reset ToolTip because of potentially changed form infos
			f.InvalidateTreePath();
		}

		formList.Sort((f1, f2) => f1.CompareTo(f2));
		// When the collection already exists, the same instance is cleared and refilled on the UI
		// thread; otherwise a new collection is assigned.
		if (AllRecordTypes is not null && App.Platform != ApplicationPlatform.Android)
		{
			// Seems to be unsupported on Android
			await App.InvokeOnUIAsync(() =>
			{
				AllRecordTypes.Clear();
				AllRecordTypes.AddRange(formList);
			}).ConfigureAwait(false);
		}
		else
		{
			AllRecordTypes = [.. formList];
		}
	}

	private async Task<bool> RemoveCircularReference(RecordTypeTreeItemViewModel? startingPoint)
	{
		// Checking for duplicates is very expensive (O(n^2))
		// but that should only happen as an error case and recover
		if (startingPoint?.FormDictionary is null)
		{
			Logger.LogWarning("Cannot detect circular references without a recordType dictionary");
			return false;
		}

		// Walks up the GroupParentId chain from the start item, recording each walked ID, until a
		// parent is missing or not in the dictionary.
		List<string> visited = [];
		IReadOnlyDictionary<string, RecordTypeTreeItemViewModel> formDictionary = startingPoint.FormDictionary;
		while (true)
		{
			RecordType form = startingPoint.Key;
			if (form.GroupParentId is null || !formDictionary.ContainsKey(form.GroupParentId))
			{
				break;
			}

			visited.Add(startingPoint.Key.Id);
			RecordTypeTreeItemViewModel nextItem = formDictionary[form.GroupParentId];
			// Example: A points to B and B points to A; starting at A, visited is [A], the next
			// item is B, and B's parent A is already visited, so A's parent link is cut.
			if (visited.Contains(nextItem.Key.GroupParentId!))
			{
				// Remove the parent and return true if a loop is found
				Logger.LogError($"Removing circular reference from recordType {form.Name} that was pointing to {nextItem.Key.Name}");
				// A copy of the record with GroupParent set to null is written back through
				// Storage.Update.
				form = form with { GroupParent = null };
				await Storage.Update(form);
				return true;
			}
			else
			{
				startingPoint = nextItem;
			}
		}

		return false;
	}

	/// <summary>
	/// Being async void, callers cannot await it; failures are only logged and shown to the user by
	/// the catch below.
	/// </summary>
	private async void RepairTemplate(CorruptTemplateException corruptEx)
	{
		_analytics.TrackEvent("Repair Template");
		try
		{
			if (corruptEx.Kind == TemplateCorruptionKind.MissingParent)
			{
				// Check for dangling references or other extreme exceptions
				IReadOnlyList<RecordType> recordTypes = await Storage.GetRecordTypes();
				// The sorter's dictionary serves as the lookup of existing IDs; any record type
				// whose parent ID is absent from it is deleted.
				IRecordTypeTree sorter = new RecordTypeTreeSorter(recordTypes);

				foreach (RecordType f in recordTypes)
				{
					if (f.GroupParentId is not null && !sorter.RecordTypeDictionary.ContainsKey(f.GroupParentId))
					{
						Logger.LogWarning($"Deleting recordType {f.Name} because parent {f.GroupParentId} did not exist");
						await Storage.Delete(f);
					}
				}
			}
			else if (corruptEx.Kind == TemplateCorruptionKind.MaxTreeDepthExceeded && corruptEx.CorruptItem is not null)
			{
				RecordTypeTreeItemViewModel corruptItem = corruptEx.CorruptItem;
				bool isFixed = await RemoveCircularReference(corruptItem);
				if (!isFixed)
				{
					Logger.LogWarning("Failed to remove circular references");
				}
			}

			// Reloads after either repair, and also when the corruption kind matched neither
			// branch.
			await Load(Message);
		}
		catch (Exception e)
		{
			Logger.LogError(e, e.Message);
			await UserNotification.ShowError(e.Message, TemplateDesigner_FailedToRepairTemplate);
			await Message.Hide();
		}
	}

	/// <summary>
	/// Save Template changes and refresh
	/// </summary>
	[RelayCommand]
	public async Task SaveTemplateChanges()
	{
		Logger.LogInformation("Saving template changes");
		try
		{
			if (!Directory.Exists(Locations.TemplatesDirectory))
			{
				Directory.CreateDirectory(Locations.TemplatesDirectory);
			}

			Template = await Storage.ExportTemplate();
			// A template named Survey is written to Survey.json in the templates directory.
			string templatePath = Path.Combine(Locations.TemplatesDirectory, $"{Template.TemplateInfo.Name}.json");
			await Template!.SaveFile(templatePath);
			// The snapshot and the cleared flag are set only after the file write succeeded.
			_savedTemplate = Template.Serialize(Formatting.Indented);
			_hasUnsavedChanges = false;
			Message.SavedTemplateName = Template!.TemplateInfo.Name;
		}
		catch (Exception e)
		{
			Logger.LogError(e, e.Message);
			await UserNotification.ShowError($"{TemplateDesigner_FailedToSaveTemplate}{Environment.NewLine}{Environment.NewLine}{e.Message}",
				TemplateDesigner_SaveFailed);
		}

		// Runs even after a failed save, without re-exporting the template.
		await Refresh();
	}

	/// <summary>
	/// Opens an edit box to edit template details
	/// </summary>
	/// <param name="isNewTemplate">If the template is new and upgrading an old form</param>
	public async Task<EditTemplateDetailsMessage?> EditTemplateDetails(bool isNewTemplate = false)
	{
		// isEdit is the opposite of isNewTemplate; the view model fills in the current details.
		EditTemplateDetailsMessage message = new(Template!, !isNewTemplate);

		// The dialog is shown on the UI thread, and Cancelled is read once that call has
		// completed.
		await App.InvokeOnUIAsync(() => message.ShowDialog());

		if (message.Cancelled)
		{
			// Callers get null when the dialog was cancelled.
			return null!;
		}

		return message;
	}
}
#nullable restore
