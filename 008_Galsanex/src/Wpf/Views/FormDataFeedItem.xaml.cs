/*
 * Keeps a feed item's header in step with its FeedDataViewModel, which it picks up from
 * DataContext. The header's bottom border and the Traits element are shown only while at least one
 * cell of the row has ShowData set. Both the Loaded event and a "Cells" change run InvalidateView,
 * which first loads the view model if needed and then applies the visibility on the UI thread.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    public partial class FormDataFeedItem : UserControl
    {
        private FeedDataViewModel _viewModel;

        public FormDataFeedItem()
        {
            DataContextChanged += OnDataContextChanged;
            Loaded += OnLoad;
            InitializeComponent();
        }

        public FeedDataViewModel ViewModel
        {
            get => _viewModel;
            // Unhooks the previous view model before hooking the new one, so only the current one
            // can redraw this item; assigning null just detaches.
            set
            {
                if (_viewModel != null)
                {
                    _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                }

                _viewModel = value;

                if (_viewModel != null)
                {
                    _viewModel.PropertyChanged += OnViewModelPropertyChanged;
                }
            }
        }

        private void OnLoad(object sender, RoutedEventArgs e)
        {
            InvalidateView();
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ViewModel = DataContext as FeedDataViewModel;
        }

        private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Cells")
            {
                InvalidateView();
            }
        }

        private async void InvalidateView()
        {
            // Load is awaited only while IsLoaded is false, and ConfigureAwait(true) resumes on
            // the captured context.
            if (ViewModel != null && !ViewModel.IsLoaded)
            {
                await ViewModel.Load().ConfigureAwait(true);
            }
            
            // If the current thread is not this control's dispatcher thread, or Dispatcher is
            // null, the update goes through InvokeOnUI instead.
            if (Dispatcher?.CheckAccess() == true)
            {
                InvalidateDataVisibility();
                return;
            }

            Application.Current.InvokeOnUI(InvalidateDataVisibility);
        }

        private void InvalidateDataVisibility()
        {
            if (ViewModel?.RowData?.Cells?.Any(c => c.ShowData) == true)
            {
                // The bottom thickness doubles as the shown or hidden state, so both settings
                // change only when that state flips.
                if (HeaderBorder.BorderThickness.Bottom < 1)
                {
                    HeaderBorder.BorderThickness = new Thickness(0, 0, 0, 1);
                    Traits.Visibility = Visibility.Visible;
                }

                return;
            }

            if (HeaderBorder.BorderThickness.Bottom > 0)
            {
                HeaderBorder.BorderThickness = new Thickness(0);
                Traits.Visibility = Visibility.Hidden;
            }
        }
    }
}
