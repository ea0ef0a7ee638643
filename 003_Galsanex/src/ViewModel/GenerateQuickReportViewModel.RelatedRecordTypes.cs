using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Gis;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.WebApi.Shared;
using Microsoft.Extensions.Logging;
using Galsanex.Data;
using Galsanex.Data.Export;
using Galsanex.Messaging;
using Galsanex.Model;
using Galsanex.ViewModel.ReportWizard;

namespace Galsanex.ViewModel;

public partial class GenerateQuickReportViewModel : ScreenViewModel<GenerateQuickReportMessage>, ISearchViewModelParent
{

	#region Methods

	/// <summary>
	/// Updates for a new selection of related record types.
	/// </summary>
	/// <param name="relatedRecordTypes">The new related record types.</param>
	protected internal async Task UpdateRelatedRecordTypes(IList<ReportRecordTypeFieldsViewModel> relatedRecordTypes)
	{
		// The list is stored before the current type is chosen so later reference comparisons
		// against Level1RelatedRecordTypes see the new list.
		RelatedRecordTypes = relatedRecordTypes;

		// Prefers an already selected type; falls back to the first entry, and stays null when the
		// list is empty.
		CurrentRelatedRecordType = relatedRecordTypes.FirstOrDefault(f => f.IsSelected) ?? relatedRecordTypes.FirstOrDefault();

		await UpdateCurrentRelatedFields();

		// Only a single report item whose record type belongs to a group needs its group parent
		// fetched.
		if (ReportItems?.Count == 1 && ReportItems[0].RecordType.GroupParentId != null)
		{
			await ReportItems[0].RecordType.FetchGroupParent();
		}

		//apply saved report template complex relationships state
		if (Template.RelatedForms is { Length: > 0 } && relatedRecordTypes == Level1RelatedRecordTypes)
		{
			// Template restore clears the current type so each restored entry is loaded without
			// one being shown as current.
			CurrentRelatedRecordType = null;
			Logger.LogInformation($"Restoring complex relationship template '{Template.Path.ReportName}'");
			foreach (var item in Template.RelatedForms)
			{
				var recordTypeFields = Level1RelatedRecordTypes.FirstOrDefault(f => f.RecordType.Id == item.RecordTypeId);
				// Template entries whose record type is no longer among the level 1 types are
				// skipped rather than failing the restore.
				if (recordTypeFields is null)
					continue;
				await recordTypeFields.Load(item);
			}
		}
	}

	/// <summary>
	/// Loads the data needed for related record types and initializes their view models.
	/// </summary>
	/// <returns>A task that represents the asynchronous operation.</returns>
	private async Task LoadRelatedDetails(IEnumerable<RecordType> relatedRecordTypes)
	{
		Logger.LogDebug("Loading level 1 related record types for report customization");
		// Level1RelatedRecordTypes must be assigned before UpdateRelatedRecordTypes, which
		// restores the template only when passed this same list instance.
		Level1RelatedRecordTypes = await GetDistinctLeafRecordTypes(relatedRecordTypes, rootRecordType: RelatedFilterRecordType);
		await UpdateRelatedRecordTypes(Level1RelatedRecordTypes);

		//default to include any level 1 related that have selected fields
		foreach (var relatedRecordType in Level1RelatedRecordTypes)
		{
			// Runs after the template restore, so types given fields by the template are also
			// marked selected.
			if (relatedRecordType.HasSelectedFields)
			{
				relatedRecordType.IsSelected = true;
			}
		}
	}

	#endregion //Methods
}
