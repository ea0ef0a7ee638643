using System.ComponentModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    [AutoView(typeof(SearchScreenViewModel))]
    public partial class SearchScreenView : IView<SearchScreenViewModel>, IWinView<SearchScreenViewModel>
    {
        /// <summary>
        /// Stays null in the code shown, so ViewModel always falls back to reading DataContext.
        /// </summary>
        private SearchScreenViewModel? _boundViewModel;

        public SearchScreenView()
        {
            InitializeComponent();
            // Records one "GlobalSearch" event for every instance created, not for every time the
            // screen is shown.
            AnalyticsWrapper.TrackEvent("GlobalSearch", null);
        }
        
        /// <summary>
        /// Only defers to the base handler, so key presses are not handled here.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
        }
        

        /// <summary>
        /// Falls back to DataContext when no view model has been bound; null if the DataContext is
        /// not a SearchScreenViewModel.
        /// </summary>
        public SearchScreenViewModel? ViewModel => (_boundViewModel ?? SafeCastDataContext());
        IViewModel IView.ViewModel => ViewModel;

        /// <summary>
        /// DataContext is a dependency property and may only be read on the UI thread, so calls
        /// from other threads are marshalled through a blocking Dispatcher.Invoke.
        /// </summary>
        private SearchScreenViewModel? SafeCastDataContext()
        {
            if (Dispatcher.CheckAccess())
                return DataContext as SearchScreenViewModel;
            // Blocks the calling thread until the UI thread runs the read; waiting on the UI
            // thread while it waits on this caller would deadlock.
            return Dispatcher.Invoke(() => DataContext as SearchScreenViewModel);
        }

        /// <summary>
        /// Throws InvalidCastException if the view model passed in is not a SearchScreenViewModel.
        /// </summary>
        void IView.BindViewModel(IViewModel viewModel) => BindViewModel((SearchScreenViewModel)viewModel);

        /// <summary>
        /// Ignores senders that are not a SearchScreenViewModel.
        /// </summary>
        private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            var vm = sender as SearchScreenViewModel;
            if(vm is null)
                return;
        }

        /// <summary>
        /// Wrapper on UserControl.ActualHeight
        /// </summary>
        double IWinView.ActualHeight => ActualHeight;

        /// <summary>
        /// Wrapper on UserControl.ActualWidth
        /// </summary>
        double IWinView.ActualWidth => ActualWidth;

        /// <summary>
        /// Wrapper on UserControl.Height
        /// </summary>
        double IWinView.Height { get { return Height; } set { Height = value; } }

        /// <summary>
        /// Wrapper on UserControl.HorizontalAlignment
        /// </summary>
        System.Windows.HorizontalAlignment IWinView.HorizontalAlignment { get { return HorizontalAlignment; } set { HorizontalAlignment = value; } }

        /// <summary>
        /// Wrapper on UserControl.IsFocused
        /// </summary>
        bool IWinView.IsFocused => IsFocused;

        /// <summary>
        /// Wrapper on UserControl.IsVisible
        /// </summary>
        bool IWinView.IsVisible => IsVisible;

        /// <summary>
        /// Wrapper on UserControl.Margin
        /// </summary>
        System.Windows.Thickness IWinView.Margin { get { return Margin; } set { Margin = value; } }

        /// <summary>
        /// Wrapper on UserControl.MaxHeight
        /// </summary>
        double IWinView.MaxHeight { get { return MaxHeight; } set { MaxHeight = value; } }

        /// <summary>
        /// Wrapper on UserControl.MaxWidth
        /// </summary>
        double IWinView.MaxWidth { get { return MaxWidth; } set { MaxWidth = value; } }

        /// <summary>
        /// Wrapper on UserControl.MinHeight
        /// </summary>
        double IWinView.MinHeight { get { return MinHeight; } set { MinHeight = value; } }

        /// <summary>
        /// Wrapper on UserControl.MinWidth
        /// </summary>
        double IWinView.MinWidth { get { return MinWidth; } set { MinWidth = value; } }

        /// <summary>
        /// Wrapper on UserControl.Tag
        /// </summary>
        object? IWinView.Tag { get { return Tag; } set { Tag = value; } }

        /// <summary>
        /// Wrapper on UserControl.VerticalAlignment
        /// </summary>
        System.Windows.VerticalAlignment IWinView.VerticalAlignment { get { return VerticalAlignment; } set { VerticalAlignment = value; } }

        /// <summary>
        /// Wrapper on UserControl.Visibility
        /// </summary>
        System.Windows.Visibility IWinView.Visibility { get { return Visibility; } set { Visibility = value; } }

        /// <summary>
        /// Wrapper on UserControl.Width
        /// </summary>
        double IWinView.Width { get { return Width; } set { Width = value; } }

        /// <summary>
        /// Wrapper on UserControl.IsLoaded
        /// </summary>
        bool IWinView.IsLoaded => IsLoaded;
        /// <summary>
        /// Wrapper on UserControl
        /// </summary>
        event System.Windows.DependencyPropertyChangedEventHandler IWinView.DataContextChanged { add { DataContextChanged += value; } remove { DataContextChanged -= value; } }

        /// <summary>
        /// Wrapper on UserControl
        /// </summary>
        event System.Windows.DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged { add { IsVisibleChanged += value; } remove { IsVisibleChanged -= value; } }

        /// <summary>
        /// Wrapper on UserControl.MouseDown
        /// </summary>
        event System.Windows.Input.MouseButtonEventHandler IWinView.MouseDown { add { MouseDown += value; } remove { MouseDown -= value; } }

        /// <summary>
        /// Wrapper on UserControl.MouseUp
        /// </summary>
        event System.Windows.Input.MouseButtonEventHandler IWinView.MouseUp { add { MouseUp += value; } remove { MouseUp -= value; } }

        /// <summary>
        /// Wrapper on UserControl.Loaded
        /// </summary>
        event System.Windows.RoutedEventHandler IWinView.Loaded { add { Loaded += value; } remove { Loaded -= value; } }
    }
}
