using System.Runtime.CompilerServices;
using Juniper.Collections;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.FilterGrammar;
using DorneBex.DataSync.Model.Filtering;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Services.Builders;
using DorneBex.DataSync.Services.QueryGrammar;
using DorneBex.DataSync.StorageLayer.Records;
using DorneBex.DataSync.StorageLayer.Records.Filtering;
using DorneBex.DataSync.StorageLayer.Records.Model;
using DorneBex.DataSync.ViewModel;
using DorneBex.DataSync.StorageLayer.Records.Extensions;
using DorneBex.DataSync.StorageLayer.Records.FieldValueParsing;
using DorneBex.GIS;
using DorneBex.Gis.Utility;
using DorneBex.Geospatial;
using DorneBex.System.Functional;
using Juniper.Mvvm.Commands;
using DorneBex.Tasks;
using Juniper.Serialization.Json;
using Galsanex.Configuration.Operations;
using Galsanex.Configuration.Tasks;
using Galsanex.Logging;
using Galsanex.WebApi.Client;
using Galsanex.Services.Diagnostics;
using Galsanex.Services.Extensions;
using Galsanex.Services.Imaging.Texture;
using Galsanex.Services.Loading.Background;
using Galsanex.Services.Loading.Processors;
using Galsanex.Services.Resources;
using Galsanex.Services.Utilities;
using Galsanex.Workspace;
using Microsoft.Extensions.Logging;
using WorkspaceConfiguration = DorneBex.DataSync.Model.MetaData.WorkspaceConfiguration;
using Juniper.Mvvm.Commands.CommandHandlers;
using DorneBex.DataSync.Services;
using DorneBex.Collections;
using CoreExtensions = DorneBex.DataSync.StorageLayer.Records.Extensions.CoreExtensions;
using Galsanex.Model;
using Galsanex.ViewModel.Filtering;
using Galsanex.Model.Map;

namespace Galsanex.ViewModel.Workspaces
{
	/// <summary>
	/// Represents a list view of records within a Workspace.
	/// Displays data in list format with search and filter capabilities.
	/// </summary>
	public class WorkspaceListViewModel : WorkspaceSearchViewModel
	{
		/// <summary>
		/// Sorting is enabled and the column selector is hidden for list workspaces.
		/// </summary>
		public WorkspaceListViewModel(IWorkspaceHost host, Microsoft.Extensions.Logging.ILogger logger)
			: base(WorkspaceType.List, host, logger)
		{
			SearchViewModel.CanSort = true;
			SearchViewModel.CanShowColumnSelector = false;
			// Searches return at most 1000 records.
			SearchViewModel.Limit = 1000;
		}

		protected override void OnPreviewSearch(object sender, PreviewSearchArgs e)
		{
			// A workspace with an Origin lists records from inside a subsection, so it keeps them.
			if (Origin is null) // only if this is a top-level workspace
			{
				e.Query = e.Query with
				{
					ExcludeSubsections = true
				}; //filter out subsections
			}

			base.OnPreviewSearch(sender, e);
		}

		public override async Task<bool> OnShouldUpdateMasterSearchResults(IReadOnlyList<RecordViewModel> results, RecordQuery currentQuery, RecordQuery previousQuery)
		{
			if (results.Count == 0)
			{
				// Only the workspace the host is currently showing drops its viewport filter. A
				// background workspace keeps its empty result, so an off-screen list never changes
				// the user's filters.
				if (currentQuery.TraitFilters?.Any(f => f.IsViewportFilter()) is true && Host.CurrentWorkspace == this)
				{
					// if filtering results down to viewport and none are visible, we should remove the filter until the user resolves it manually.
					Task.Run(RemoveViewportFilter).SafeFireAndForget(this.Logger);
					// Returning false keeps the empty result off the list. The removal runs off
					// the calling thread and is not awaited. SafeFireAndForget sends any exception
					// to the logger instead of leaving it unobserved.
					return false;
				}
			}
			return await base.OnShouldUpdateMasterSearchResults(results, currentQuery, previousQuery);
		}

		private Task RemoveViewportFilter()
		{
			this.Logger.LogInformation("Removing viewport filter to accomodate listview search results");
			// Only the first viewport filter found is removed. If none is applied, for example
			// because another call already removed it, nothing changes and no new search is
			// started.
			if (this.SearchViewModel.FilterOptions.AdditionalAppliedFilter?.OfType<ViewportFilterOption>().FirstOrDefault() is ViewportFilterOption filter)
			{
				this.SearchViewModel.FilterOptions.AdditionalAppliedFilter.Remove(filter);
				// Changing the collection alone does not start a new search. Invalidating the
				// applied filters is what brings back the unfiltered results.
				return SearchViewModel.FilterOptions.InvalidateAppliedFilters();
			}
			return Task.CompletedTask;
		}
	}
}
