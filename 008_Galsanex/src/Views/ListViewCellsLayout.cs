using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.ViewModel;
using Xamarin.Essentials;
using Xamarin.Forms;

using Rectangle = Xamarin.Forms.Rectangle;

namespace Galsanex.Views
{
    /// <summary>
    /// Cells layout to be placed inside a ListView cell.
    /// </summary>
    public class ListViewCellsLayout : FlexLayout
    {
        public ListViewCellsLayout()
        {
            Margin = new Thickness(18, 0);

            AlignContent = FlexAlignContent.Start;
            AlignItems = FlexAlignItems.Start;
            Direction = FlexDirection.Row;
            JustifyContent = FlexJustify.Start;
            Wrap = FlexWrap.Wrap;
        }

        public RecordListItemViewModel ViewModel { get; private set; }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // Unhook the previous view model first so a recycled cell does not react to a record
            // it no longer shows.
            if (ViewModel != null)
                ViewModel.PropertyChanged -= OnViewModelPropertyChanged;

            ViewModel = (BindingContext as RecordListItemViewModel);

            if (ViewModel != null)
                ViewModel.PropertyChanged += OnViewModelPropertyChanged;

            if (ViewModel?.IsLoaded ?? false)
            {
                // The binding context may have changed, but since the ViewModel may have already been
                // loaded, we need to make sure to content get invalidated.
                InvalidateChildren();
            }
            else if (ViewModel != null && !ViewModel.IsLoading)
            {
                // Loads off the UI thread; the IsLoading check above keeps a rebinding from
                // starting a second load of the same record.
                Task.Run(async () =>
                {
                    await ViewModel.Load(true).ConfigureAwait(false);
                }).SafeFireAndForget(ViewModel.Logger);
            }
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // IsLoaded only triggers a refresh when it changes to true; a Cells change always
            // does.
            if ((e.PropertyName == nameof(RecordListItemViewModel.Cells)) ||
                ((ViewModel?.IsLoaded ?? false) && (e.PropertyName == nameof(RecordListItemViewModel.IsLoaded))))
            {
                // Changes can be raised from the background load task, but child views may only be
                // touched on the main thread.
                if (Device.IsInvokeRequired)
                    Device.BeginInvokeOnMainThread(InvalidateChildren);
                else
                    InvalidateChildren();
            }
        }

        private void InvalidateChildren()
        {
            var cellViewModels = ViewModel?.Cells?.ToList();

            // Need to check that the contents of the allowed field cells on the ViewModel are the same
            // as the contents in the children cell views. If they are the same, don't worry about
            // updating the binding context of the children.
            if ((cellViewModels != null) && (cellViewModels.Count == Children.Count))
            {
                bool isDirty = false;
                for (int i = 0; i < cellViewModels.Count; ++i)
                {
                    if (Children[i].BindingContext != cellViewModels[i])
                    {
                        isDirty = true;
                        break;
                    }
                }

                if (!isDirty)
                    return;
            }

            // A null or empty cell list clears the current children so no other record's cells
            // remain visible.
            if ((cellViewModels == null) || (cellViewModels.Count == 0))
            {
                Children.Clear();
                return;
            }

            UpdateRecordDataCellViews(Children, cellViewModels);
        }

        private void UpdateRecordDataCellViews(IList<View> childrenViews, List<RecordDataCellViewModel> cellViewModels)
        {
            // Existing child views are reused in order; only the surplus is removed or the
            // shortfall created.
            int count = Math.Min(childrenViews.Count, cellViewModels.Count);

            double desiredColumnWidth = GetDesiredColumnWidth(GetAvailableWidth());

            // Set the binding context and width to match for all the potentially reusable cell views.
            for (int i = 0; i < count; ++i)
            {
                childrenViews[i].BindingContext = cellViewModels[i];
                childrenViews[i].WidthRequest = desiredColumnWidth;
            }

            // Remove extra cell views or add new ones, as necessary.
            if (cellViewModels.Count < childrenViews.Count)
            {
                // Removes from the end so the indices still to be removed stay valid.
                for (int i = childrenViews.Count - 1; i >= cellViewModels.Count; --i)
                    childrenViews.RemoveAt(i);
            }
            else if (cellViewModels.Count > childrenViews.Count)
            {
                for (int i = childrenViews.Count; i < cellViewModels.Count; ++i)
                {
                    childrenViews.Add(new RecordCellView()
                    {
                        BindingContext = cellViewModels[i],
                        WidthRequest = desiredColumnWidth
                    });
                }
            }
        }

        private double GetAvailableWidth()
        {
            // Width and Bounds are -1 or 0 before the first layout pass, so only a positive value
            // is trusted.
            if (Width > 0)
                return Width;
            else if (Bounds.Width > 0)
                return Bounds.Width;

            // In situations where ListViewCellsLayout is in a CollectionView, the width may not be
            // known yet (i.e. -1, which would mean "Infinite"), since the width of the CollectionView
            // is sometimes not available yet.
            //
            // As a result, estimate it from the screen width instead.
            //
            double screenWidth = (DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density);

            // CollectionViewCell doesn't specify a maximum width, so we take the screen width and
            // subtract the thickness of every parent as a conservative means to get the likely maximum width.
            for (var parent = this as View; parent != null; parent = parent.Parent as View)
            {
                // Also subtracts this layout's own 18-unit side margins on each side.
                screenWidth -= parent.Margin.HorizontalThickness;

                if (parent is Layout layout)
                    screenWidth -= layout.Padding.HorizontalThickness;
            }

            return screenWidth;
        }

        private static double GetDesiredColumnWidth(double availableWidth)
        {
            const double minimumColumnWidth = 260;
            const double minimumColumnCount = 1;

            // Whole columns of at least 260 that fit the width; e.g. 600 / 260 floors to 2
            // columns, and less than 260 still gives 1 column.
            double columnsWidth = Math.Floor(availableWidth / minimumColumnWidth);

            if (columnsWidth < minimumColumnCount)
                columnsWidth = minimumColumnCount;

            // Spreads the width evenly over the columns, e.g. 600 / 2 = 300 per column.
            double itemSize = availableWidth / columnsWidth;

            // Never narrower than 260, so on a width under 260 a cell is wider than the space and
            // overflows.
            double desiredColumnWidth = (itemSize > minimumColumnWidth) ? itemSize : minimumColumnWidth;
            return desiredColumnWidth;
        }
    }
}
