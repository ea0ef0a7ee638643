/*
 * Keeps the page's toolbar and search button in step with the current workspace of a
 * WorkspaceHostViewModel. Setting the binding context hooks the page to the view model, the app
 * theme and the current workspace's ToolbarItems collection, and a change in any of them starts a
 * toolbar refresh on the main thread. The refresh compares the workspace's list of enum values
 * with the items on the page, then removes and adds the difference. While a search box is shown on
 * a platform other than iOS, the refresh waits until the box hides.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Specialized;
using AsyncAwaitBestPractices;
using Galsanex.ViewModel;
using Galsanex.Views.Controls;
using Galsanex.Views.Effects;
using Galsanex.ViewModel.Workspaces;
using Xamarin.CommunityToolkit.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class WorkspaceHostPage : ContentPageWithSearch
	{
		/// <summary>
		/// One toolbar item per WorkspaceToolbarItems value, built whenever a non-null view model
		/// is bound; UpdateToolbarItems adds these instances rather than creating new ones.
		/// </summary>
		Dictionary<WorkspaceToolbarItems, WorkspaceToolbarItem> _allToolbarItemOptions;

		/// <summary>
		/// Holds the workspace whose ToolbarItems collection has OnToolBarItemsCollectionChanged
		/// attached, so the handler can be detached from that same instance later.
		/// </summary>
		WorkspaceTabViewModel _subscribedWorkspace;

		public WorkspaceHostPage()
		{
			InitializeComponent();
		}

		public WorkspaceHostViewModel ViewModel { get; private set; }

		public void OnToolbarItemClicked(WorkspaceToolbarItem clicked)
		{
			// The clicked item's enum value goes to the current workspace; its task is not
			// awaited, and SafeFireAndForget handles any failure.
			ViewModel.CurrentWorkspace.OnToolbarItemClick(clicked.Item).SafeFireAndForget();
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();

			// Detaching from the old view model first keeps it from calling this page after it is
			// replaced.
			if (ViewModel != null)
				ViewModel.PropertyChanged -= OnViewModelPropertyChanged;

			ViewModel = BindingContext as WorkspaceHostViewModel;

			if (ViewModel != null)
			{
				Xamarin.Forms.Application.Current.RequestedThemeChanged += OnThemeChanged;

				ViewModel.PropertyChanged += OnViewModelPropertyChanged;

				if (_subscribedWorkspace != null)
					_subscribedWorkspace.ToolbarItems.CollectionChanged -= OnToolBarItemsCollectionChanged;

				_subscribedWorkspace = ViewModel.CurrentWorkspace;

				if (_subscribedWorkspace != null)
					_subscribedWorkspace.ToolbarItems.CollectionChanged += OnToolBarItemsCollectionChanged;

				_allToolbarItemOptions = Enum.GetValues(typeof(WorkspaceToolbarItems)).OfType<WorkspaceToolbarItems>()
					.Select(i => new WorkspaceToolbarItem(this, i)).ToDictionary(k => k.Item, k => k);
				InvalidateToolbarItems();
			}
			else
			{
				Xamarin.Forms.Application.Current.RequestedThemeChanged -= OnThemeChanged;

				if (_subscribedWorkspace != null)
					_subscribedWorkspace.ToolbarItems.CollectionChanged -= OnToolBarItemsCollectionChanged;
			}
		}

		void InvalidateSearchButtonVisibility()
		{
			void SetSearchButtonVisibility(bool visible)
			{
				// The search button property may be set from a background thread, so the setter is
				// sent to the main thread when needed.
				if (Dispatcher.IsInvokeRequired)
				{
					Dispatcher.BeginInvokeOnMainThread(() => IsSearchButtonVisible = visible);
					return;
				}

				IsSearchButtonVisible = visible;
			}

			// The search button shows only when the current workspace implements
			// ISearchableWorkspace; a null view model or workspace hides it.
			if (ViewModel?.CurrentWorkspace is not ISearchableWorkspace search)
			{
				SetSearchButtonVisibility(false);
				return;
			}

			SetSearchButtonVisibility(true);
		}

		void InvalidateToolbarItems()
		{
			var currentWorkspace = ViewModel.CurrentWorkspace;

			if (currentWorkspace == null)
			{
				ToolbarItems.Clear();
				return;
			}

			var currentToolbarItems = ToolbarItems.OfType<WorkspaceToolbarItem>().ToList();

			if (IsSearchBarVisible)
			{
				// While the search box is open outside iOS, no update happens now; the handler
				// retries once IsSearchBoxVisible changes.
				if (ViewModel.ActiveSearchViewModel is { IsSearchBoxVisible : true } && Device.RuntimePlatform != Device.iOS)
				{
					ViewModel.ActiveSearchViewModel.PropertyChanged += OnSearchViewModelPropertyChangedWhileDelayingToolbarInvalidation;
					return;
				}
			}

			UpdateToolbarItems(currentToolbarItems, currentWorkspace);
		}

		void InvalidateToolbarItemsOnUI()
		{
			if (Dispatcher.IsInvokeRequired)
			{
				Dispatcher.BeginInvokeOnMainThread(InvalidateToolbarItems);
				return;
			}

			InvalidateToolbarItems();
		}

		async void OnSearchViewModelPropertyChangedWhileDelayingToolbarInvalidation(object sender, PropertyChangedEventArgs args)
		{
			if (args.PropertyName == nameof(SearchViewModel.IsSearchBoxVisible))
			{
				var viewModel = (SearchViewModel)sender;
				// Unsubscribing first means one change triggers one retry, and the retry is
				// dropped if another search view model has become active.
				viewModel.PropertyChanged -= OnSearchViewModelPropertyChangedWhileDelayingToolbarInvalidation;

				if (viewModel == ViewModel?.ActiveSearchViewModel)
				{
					// The retry runs InvalidateToolbarItemsOnUI, which sends the refresh to the
					// main thread when required.
					await Task.Delay(50);
					InvalidateToolbarItemsOnUI();
				}
			}
		}

		void OnThemeChanged(object sender, Xamarin.Forms.AppThemeChangedEventArgs e)
		{
			// Each item is taken off, has its icon color recomputed for the new theme and is put
			// back, in its original order.
			var items = ToolbarItems.ToList();
			ToolbarItems.Clear();

			foreach (var item in items)
			{
				if (item is WorkspaceToolbarItem workspaceItem)
					workspaceItem.InvalidateIconColor();

				ToolbarItems.Add(item);
			}
		}

		void OnToolBarItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			InvalidateToolbarItemsOnUI();
		}

		void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(WorkspaceHostViewModel.CurrentWorkspace))
			{
				InvalidateToolbarItemsOnUI();
				InvalidateSearchButtonVisibility();

				// A null workspace leaves the earlier subscription in place; it moves only to a
				// non-null workspace.
				if (ViewModel.CurrentWorkspace != null)
				{
					if (_subscribedWorkspace != null)
						_subscribedWorkspace.ToolbarItems.CollectionChanged -= OnToolBarItemsCollectionChanged;

					_subscribedWorkspace = ViewModel.CurrentWorkspace;

					if (_subscribedWorkspace != null)
						_subscribedWorkspace.ToolbarItems.CollectionChanged += OnToolBarItemsCollectionChanged;
				}
			}

			if (e.PropertyName == nameof(WorkspaceHostViewModel.ActiveSearchViewModel))
				InvalidateSearchButtonVisibility();
		}

		void UpdateToolbarItems(List<WorkspaceToolbarItem> currentToolbarItems, WorkspaceTabViewModel currentWorkspace)
		{
			// For example, page items {A, B} and workspace values {B, C} give A to remove and C to
			// add; the removal loop walks the copied list, not ToolbarItems.
			var itemsToRemove = currentToolbarItems.Where(t => !currentWorkspace.ToolbarItems.Contains(t.Item));
			var itemsToAdd = currentWorkspace.ToolbarItems.Where(t => !currentToolbarItems.Select(i => i.Item).Contains(t));

			foreach (var toolbarItem in itemsToRemove)
			{
				// Search stands for the search button, not a toolbar entry, so it toggles
				// IsSearchButtonVisible.
				if (toolbarItem.Item == WorkspaceToolbarItems.Search)
					IsSearchButtonVisible = false;
				else
					ToolbarItems.Remove(toolbarItem);
			}

			foreach (var item in itemsToAdd)
			{
				if (item == WorkspaceToolbarItems.Search)
					IsSearchButtonVisible = true;
				else
					ToolbarItems.Add(_allToolbarItemOptions[item]);
			}

			// Called once, after all removals and additions are done.
			OnToolbarItemsChanged();
		}
	}
}
