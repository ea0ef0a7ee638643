using System.Runtime.CompilerServices;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.MetaData;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.ViewModel.Filtering;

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
