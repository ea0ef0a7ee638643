using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;

using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitData;
using Galsanex.ViewModel;

namespace Galsanex.Views
{
	public class WorkspaceListItem : ViewCell
	{
		private bool _resized = false;

		#region Constructors

		public WorkspaceListItem()
		{
			var itemView = new WorkspaceListItemView();
			itemView.ItemTapped += OnItemTapped;
			itemView.ViewModelPropertyChanged += OnViewModelPropertyChanged;

			View = itemView;
		}

		#endregion


		#region Properties

		public WorkspaceListItemView ListItemView => (WorkspaceListItemView)View;

		public RecordListItemViewModel ViewModel => ListItemView.ViewModel;

		#endregion

		#region Methods

		#region View Events

		private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(RecordListItemViewModel.Cells))
			{
				if (ViewModel.Cells != null)
				{
					var cellsCount = ViewModel.Cells.Count();
					// A positive count that differs from the laid-out children means new cells
					// arrived; an empty or unchanged set never triggers a resize.
					if (cellsCount > 0 && cellsCount != ListItemView.CellsLayout.Children.Count)
					{
						if (ViewModel.Cells.Any(NeedsResize))
						{
							ForceResize();
						}
					}
				}
			}
		}

		protected override async void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();

			// Rows whose SortInfo.Item2 is 6 or more are skipped here and only grow through the
			// Cells change handler.
			if (BindingContext != null
				&& ViewModel != null
				&& !_resized
				&& ViewModel.IsLoaded
				&& ViewModel.Result.SortInfo.Item2 < 6
				&& ViewModel.Cells.Any(NeedsResize))
			{
				// Set before the await so a second binding-context change during the delay cannot
				// queue another resize; the flag is never cleared, so this cell resizes this way
				// once.
				_resized = true;

				// NOTE: Allow for animations on load to complete
				// NOTE: Also gotta do this or else sizing always messes up (prob cause it's laying out views momentarily off screen)
				await Task.Delay(60);

				ForceResize();
			}
		}

		/// <summary>
		/// True when a cell holds a long-answer string, a string containing a newline, or at least
		/// one attachment with a thumbnail.
		/// </summary>
		private bool NeedsResize(RecordDataCellViewModel vm)
		{
			if (vm.TraitData is StringTraitData sdata)
			{
				// NOTE: If a string trait, always resize for "Long Answer" traits
				if (sdata.ValueType == Galsanex.Storage.Model.TraitValueTypes.StringValueTypes.MultilineText)
				{
					return true;
				}

				// NOTE: Otherwise only if string has new lines
				if (sdata.DisplayText?.Contains('\n') ?? false)
				{
					return true;
				}
			}
			else if (vm.TraitData is AttachmentTraitData adata)
			{
				// NOTE: If atachment trait, only if there are images with thumbnails
				if (adata.ValuesCount > 0 && (adata.Values?.Any(a => a.Thumbnail != null) ?? false))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// ForceUpdateSize has to run on the UI thread, so a call from another thread is posted
		/// there instead.
		/// </summary>
		private void ForceResize()
		{
			if (Device.IsInvokeRequired)
			{
				Device.BeginInvokeOnMainThread(ForceUpdateSize);
				return;
			}

			ForceUpdateSize();
		}

		#endregion

		#endregion

		#region Events

		public event EventHandler ItemTapped;

		private void OnItemTapped(object sender, EventArgs e)
		{
			ItemTapped?.Invoke(this, e);
		}

		#endregion
	}
}
