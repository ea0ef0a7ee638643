/*
 * Code-behind for the home screen. It exposes the typed view model, forwards the IWinView members
 * to this control's own properties and events, and adds a few UI behaviours. Those behaviours are
 * a separator that appears once the project list scrolls, auto-focus for the search box, hiding an
 * empty search box on any click in the root grid, and scrolling to the top on a breadcrumb click.
 * The constructor must call InitializeComponent before it looks up the ScrollViewer or wires
 * handlers, because the named elements exist only after that call.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    [AutoView(typeof(HomeScreenViewModel))]
    public partial class HomeScreenView : UserControl, IView<HomeScreenViewModel>, IWinView<HomeScreenViewModel>, IWinView
    {
        /// <summary>
        /// Returns the stored view model field when it is set; otherwise it casts the current
        /// DataContext, which gives null when the DataContext is not a HomeScreenViewModel.
        /// </summary>
        public HomeScreenViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

        /// <summary>
        /// The list's internal ScrollViewer, found once in the constructor and shared by the scroll
        /// and breadcrumb handlers.
        /// </summary>
        private readonly ScrollViewer _scroll;

        public HomeScreenView()
        {
            InitializeComponent();


            // Takes the ScrollViewer nested inside the list view, so the view can read its offset
            // and scroll it directly.
            _scroll = ProjectFoldersListView.GetDescendantByType<ScrollViewer>();
            _scroll.ScrollChanged += this.OnScrollChanged;

            // Passing true as the last argument makes the handler run even after child controls
            // have marked the MouseUp as handled, so clicks on buttons inside the grid still reach
            // it.
            RootContentGrid.AddHandler(MouseUpEvent, new MouseButtonEventHandler(this.OnRootGridMouseUp), true);
        }

        #region WinView Wrapper

        /// <summary>
        /// Each IWinView member passes straight through to the inherited element member, so code
        /// that only holds the interface reads and changes this control itself.
        /// </summary>
        double IWinView.ActualHeight => ActualHeight;

        double IWinView.ActualWidth => ActualWidth;

        double IWinView.Height { get => Height; set => Height = value; }

        HorizontalAlignment IWinView.HorizontalAlignment { get => HorizontalAlignment; set => HorizontalAlignment = value; }

        bool IWinView.IsFocused => IsFocused;

        bool IWinView.IsVisible => IsVisible;

        Thickness IWinView.Margin { get => Margin; set => Margin = value; }

        double IWinView.MaxHeight { get => MaxHeight; set => MaxHeight = value; }

        double IWinView.MaxWidth { get => MaxWidth; set => MaxWidth = value; }

        double IWinView.MinHeight { get => MinHeight; set => MinHeight = value; }

        double IWinView.MinWidth { get => MinWidth; set => MinWidth = value; }

        object IWinView.Tag { get => Tag; set => Tag = value; }

        VerticalAlignment IWinView.VerticalAlignment { get => VerticalAlignment; set => VerticalAlignment = value; }

        Visibility IWinView.Visibility { get => Visibility; set => Visibility = value; }

        double IWinView.Width { get => Width; set => Width = value; }

        bool IWinView.IsLoaded => IsLoaded;

        /// <summary>
        /// Adding or removing through the interface subscribes to the control's real event, so
        /// unsubscribing must use the same delegate instance.
        /// </summary>
        event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
        {
            add => DataContextChanged += value;
            remove => DataContextChanged -= value;
        }

        event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
        {
            add => IsVisibleChanged += value;

            remove => IsVisibleChanged -= value;
        }

        event MouseButtonEventHandler IWinView.MouseDown
        {
            add => MouseDown += value;

            remove => MouseDown -= value;
        }

        event MouseButtonEventHandler IWinView.MouseUp
        {
            add => MouseUp += value;

            remove => MouseUp -= value;
        }

        event RoutedEventHandler IWinView.Loaded
        {
            add => Loaded += value;

            remove => Loaded -= value;
        }
        #endregion WinView Wrapper

        #region View Wrapper

        // Private, strong ref for speed
        private HomeScreenViewModel _boundViewModel;

        void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // The separator shows only after the list has scrolled more than one unit: an offset
            // of 0 or 1 collapses it, and 5 shows it.
            ProjectFoldersSeparator.Visibility = _scroll.VerticalOffset > 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        void OnTextBoxVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var textBox = (TextBox)sender;
            if (textBox.IsVisible)
            {
                // Focus is taken only while the view model asks for the search box; comparing with
                // true also covers a null view model.
                if (this.ViewModel?.IsSearchBoxVisible == true)
                {
                    textBox.Focus();
                }
            }
        }

        void OnRootGridMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Any click in the root grid closes the search box if it holds nothing but whitespace.
            // For example, "  " closes it, while "abc" keeps it open.
            if (this.ViewModel.IsSearchBoxVisible && string.IsNullOrWhiteSpace(this.ViewModel.SearchBoxText))
            {
                this.ViewModel.IsSearchBoxVisible = false;
            }

        }

        void OnBreadCrumbClick(object sender, RoutedEventArgs e)
        {
            // Returning to the top also raises ScrollChanged, which collapses the separator again.
            _scroll.ScrollToTop();
        }

        private HomeScreenViewModel SafeCastDataContext()
        {
            // DataContext is a dependency property and can only be read on the dispatcher's
            // thread, so other threads read it through a synchronous Dispatcher.Invoke.
            if (Dispatcher.CheckAccess())
            {
                return DataContext as HomeScreenViewModel;
            }
            else
            {
                return Dispatcher.Invoke(() => DataContext as HomeScreenViewModel);
            }
        }


        /// <summary>
        /// The cast throws InvalidCastException for any view model that is not a
        /// HomeScreenViewModel.
        /// </summary>
        void IView.BindViewModel(IViewModel viewModel) => this.BindViewModel((HomeScreenViewModel)viewModel);

        IViewModel IView.ViewModel => this.ViewModel;

        /// <summary>
        /// Handle when the primary viewmodel properties change. Remember - we could be changing
        /// DataContext with every Screen transition - so view models are not one-to-one with their
        /// Views. This is true for any View.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Notifications from any other sender type are ignored.
            if (!(sender is HomeScreenViewModel vm))
            {
                return;
            }
        }

        #endregion View Wrapper
    }
}
