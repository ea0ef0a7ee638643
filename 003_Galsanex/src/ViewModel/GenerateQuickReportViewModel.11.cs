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
