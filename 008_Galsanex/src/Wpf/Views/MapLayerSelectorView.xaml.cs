/*
 * Code-behind for the layer selector view, which hands out its typed view model and lets callers
 * drive the element through IWinView. The view model comes from _boundViewModel when that is set,
 * and otherwise from DataContext, read on the element's own thread. A mouse-up on the background
 * asks the view model's Message to hide, and a mouse-up on an online layer stops there. The
 * IWinView members pass straight through to the element's own properties and events.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using Galsanex.ViewModel.Map;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// Interaction logic for MapLayerSelectorView.xaml
    /// </summary>
    [AutoView(typeof(MapLayerSelectorViewModel))]
    public partial class MapLayerSelectorView : IWinView<MapLayerSelectorViewModel>
    {
        public MapLayerSelectorView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// An event handler can only await as async void, so an exception from TryHide surfaces on
        /// the dispatcher, not to a caller. If DataContext holds another type, nothing happens.
        /// </summary>
        private async void OnBackgroundMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is MapLayerSelectorViewModel viewModel)
            {
                await viewModel.Message.TryHide();
            }
        }

        private void OnOnlineLayerMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Marking the routed event handled stops ordinary MouseUp handlers on ancestor
            // elements from running for this click.
            e.Handled = true;
        }

        /// <summary>
        /// Falls back to casting DataContext, which gives null when it holds some other type.
        /// </summary>
        public MapLayerSelectorViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

        IViewModel IView.ViewModel => ViewModel;

        private MapLayerSelectorViewModel? SafeCastDataContext()
        {
            // DataContext is a dependency property that can only be read on the owning thread, so
            // other threads go through Dispatcher.Invoke, which blocks until the UI thread
            // answers.
            return Dispatcher.CheckAccess() ? DataContext as MapLayerSelectorViewModel : Dispatcher.Invoke(() => DataContext as MapLayerSelectorViewModel);
        }

        private MapLayerSelectorViewModel? _boundViewModel;

        void IView.BindViewModel(IViewModel viewModel)
        {
            // The cast throws InvalidCastException for any other view model type.
            BindViewModel((MapLayerSelectorViewModel)viewModel);
        }

        private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not MapLayerSelectorViewModel viewModel)
            {
                return;
            }
        }

        /// <summary>
        /// These explicit members expose the element's WPF sizing, alignment and visibility, so
        /// code holding only IWinView can lay out this view.
        /// </summary>
        double IWinView.ActualHeight => base.ActualHeight;

        double IWinView.ActualWidth => base.ActualWidth;

        double IWinView.Height
        {
            get => base.Height;
            set => base.Height = value;
        }

        HorizontalAlignment IWinView.HorizontalAlignment
        {
            get => base.HorizontalAlignment;
            set => base.HorizontalAlignment = value;
        }

        bool IWinView.IsFocused => base.IsFocused;

        bool IWinView.IsVisible => base.IsVisible;

        Thickness IWinView.Margin
        {
            get => base.Margin;
            set => base.Margin = value;
        }

        double IWinView.MaxHeight
        {
            get => base.MaxHeight;
            set => base.MaxHeight = value;
        }

        double IWinView.MaxWidth
        {
            get => base.MaxWidth;
            set => base.MaxWidth = value;
        }

        double IWinView.MinHeight
        {
            get => base.MinHeight;
            set => base.MinHeight = value;
        }

        double IWinView.MinWidth
        {
            get => base.MinWidth;
            set => base.MinWidth = value;
        }

        object IWinView.Tag
        {
            get => base.Tag;
            set => base.Tag = value;
        }

        VerticalAlignment IWinView.VerticalAlignment
        {
            get => base.VerticalAlignment;
            set => base.VerticalAlignment = value;
        }

        Visibility IWinView.Visibility
        {
            get => base.Visibility;
            set => base.Visibility = value;
        }

        double IWinView.Width
        {
            get => base.Width;
            set => base.Width = value;
        }

        bool IWinView.IsLoaded => base.IsLoaded;

        /// <summary>
        /// Subscribing through IWinView attaches directly to the element's event, and removing
        /// needs the same delegate instance.
        /// </summary>
        event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
        {
            add => base.DataContextChanged += value;
            remove => base.DataContextChanged -= value;
        }

        event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
        {
            add => base.IsVisibleChanged += value;
            remove => base.IsVisibleChanged -= value;
        }

        event MouseButtonEventHandler IWinView.MouseDown
        {
            add => base.MouseDown += value;
            remove => base.MouseDown -= value;
        }

        event MouseButtonEventHandler IWinView.MouseUp
        {
            add => base.MouseUp += value;
            remove => base.MouseUp -= value;
        }

        event RoutedEventHandler IWinView.Loaded
        {
            add => base.Loaded += value;
            remove => base.Loaded -= value;
        }
    }
}
