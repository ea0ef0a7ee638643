/*
 * Code-behind for the rotate options view, which supplies its typed view model and lets callers
 * work with the WPF element through IWinView. The view model is _boundViewModel when present, and
 * otherwise whatever MapRotateOptionsViewModel the DataContext holds, read on the element's
 * thread. The IWinView members are thin pass-throughs to the element's own properties and events.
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
    /// Interaction logic for MapRotateOptionsView.xaml
    /// </summary>
    [AutoView(typeof(MapRotateOptionsViewModel))]
    public partial class MapRotateOptionsView : IWinView<MapRotateOptionsViewModel>
    {
        public MapRotateOptionsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The result is null when the field is unset and DataContext is not a
        /// MapRotateOptionsViewModel.
        /// </summary>
        public MapRotateOptionsViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

        IViewModel IView.ViewModel => ViewModel;

        private MapRotateOptionsViewModel? SafeCastDataContext()
        {
            // Reading DataContext from a worker thread would throw, so those calls are marshalled
            // synchronously to the dispatcher, and the caller waits for the UI thread.
            return Dispatcher.CheckAccess() ? DataContext as MapRotateOptionsViewModel : Dispatcher.Invoke(() => DataContext as MapRotateOptionsViewModel);
        }

        private MapRotateOptionsViewModel? _boundViewModel;

        void IView.BindViewModel(IViewModel viewModel)
        {
            // Passing any view model of a different type through IView fails here with
            // InvalidCastException.
            BindViewModel((MapRotateOptionsViewModel)viewModel);
        }

        private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not MapRotateOptionsViewModel viewModel)
            {
                return;
            }
        }

        /// <summary>
        /// Each explicit IWinView property reads or writes the matching property of this element
        /// unchanged, so interface users get the live WPF layout values.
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
        /// The add and remove accessors hand the delegate straight to the element's event, so
        /// detaching through IWinView works only with the same delegate that was attached.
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
