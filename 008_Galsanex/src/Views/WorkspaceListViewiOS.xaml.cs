/*
 * Shows workspace search results in a list that scrolls when its bound WorkspaceSearchViewModel
 * raises scroll requests, and routes item taps either to selection or to the item's command. Each
 * binding-context change moves the event subscriptions to the new view model. TopPadding is a top
 * margin while the list is at rest and becomes a transparent header of equal height once scrolled,
 * so the space scrolls away with the content.
 */
using System.Windows.Input;
using System;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Workspaces;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class WorkspaceListViewiOS : ContentView
	{
		public static readonly BindableProperty TopPaddingProperty = BindableProperty.Create(
			"TopPadding",
			typeof(double),
			typeof(WorkspaceListView),
			defaultValue: 0.0,
			defaultBindingMode: BindingMode.TwoWay);
		
		public WorkspaceListViewiOS()
		{
			InitializeComponent();
			SetDefaultHeaderMargins();
		}
		
		public WorkspaceSearchViewModel ViewModel { get; private set; }
		
		public double TopPadding
		{
			get => (double)GetValue(TopPaddingProperty);
			set => SetValue(TopPaddingProperty, value);
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();
			
			if (ViewModel != null)
			{
				// Detaching first stops a replaced view model from still driving this view and
				// avoids duplicate handlers.
				ViewModel.ScrollToTopRequested -= OnScrollToTopRequested;
				ViewModel.ScrollToItemRequested -= OnScrollToItemRequested;
			}
			
			ViewModel = BindingContext as WorkspaceSearchViewModel;
            
			if (ViewModel != null)
			{
				ViewModel.ScrollToTopRequested += OnScrollToTopRequested;
				ViewModel.ScrollToItemRequested += OnScrollToItemRequested;
			}
		}

		private async void OnScrollToItemRequested(object sender, ScrollToItemEventArgs e)
		{
			if (ViewModel == null)
				return;

			if (!(e.Item is RecordListItemViewModel viewModel))
				return;

			try
			{
				// Polls off the main thread for up to three seconds until the item is in Items; a
				// cleared ViewModel also ends the wait and is caught just below.
				var exists = await Task.Run(() => AsyncSpinWait.SpinUntil(() => ViewModel == null || (ViewModel?.Items.Contains(viewModel) ?? false), TimeSpan.FromSeconds(3))).ConfigureAwait(false);
				if (!exists)
					return;

				if (ViewModel == null)
					return;

				// ConfigureAwait(false) may leave this off the main thread, and ScrollTo must run
				// on it.
				Dispatcher.BeginInvokeOnMainThread(() =>
				{
					try
					{
						ListView.ScrollTo(e.Item, ScrollToPosition.MakeVisible, true);
					}
					catch (Exception ex)
					{
						ViewModel?.Logger?.Error("Failed to scroll item into view", ex);
					}
				});
			}
			catch (Exception ex)
			{
				ViewModel?.Logger?.Error("Failed to scroll item into view", ex);
			}
		}

		private void OnScrollToTopRequested(object sender, EventArgs e)
		{
			MainThread.InvokeOnMainThreadAsync(ScrollToTop).SafeFireAndForget();
		}
		
		private async void OnListItemTapped(object sender, EventArgs e)
		{
			if (!(sender is BindableObject context))
				return;

			if (!(context.BindingContext is RecordListItemViewModel viewModel))
				return;

			// While any item is selected, tapping a selectable item toggles its selection instead
			// of running its command.
			if (ViewModel.SearchViewModel.SelectionViewModel.HasSelectedItems && viewModel.Result.CanBeSelected)
			{
				viewModel.Result.IsSelected = !viewModel.Result.IsSelected;
			}
			else
			{
				await viewModel.Result.Command.ExecuteAsync().ConfigureAwait(false);
			}
		}

		private void ScrollToTop()
		{
			if (!ViewModel.NoItems)
			{
				// Items[0] exists because NoItems is false; margins reset because the list is back
				// at the top.
				ListView.ScrollTo(ViewModel.Items[0], ScrollToPosition.Start, true);
				SetDefaultHeaderMargins();
			}
		}
		
		private void ListView_Scrolled(object sender, ScrolledEventArgs e)
		{
			if (TopPadding > 0)
			{
				// With TopPadding 20 and ScrollY 5, the margin drops to 0 and a 20-high header is
				// added once; ScrollY 0 restores the margin.
				if (e.ScrollY > 0)
				{
					if (ListView.Header == null)
					{
						ListView.Margin = new Thickness(ListView.Margin.Left, 0, ListView.Margin.Right, ListView.Margin.Bottom);
						ListView.Header = new BoxView { HeightRequest = TopPadding, BackgroundColor = Color.Transparent };
					}
				}
				else
				{
					SetDefaultHeaderMargins();
				}
			}
		}
		
		private void SetDefaultHeaderMargins()
		{
			if (ListView.Header != null || !ListView.Margin.Top.Equals(TopPadding))
			{
				ListView.Header = null;
				ListView.Margin = new Thickness(ListView.Margin.Left, TopPadding, ListView.Margin.Right, ListView.Margin.Bottom);
			}
		}
	}
}
