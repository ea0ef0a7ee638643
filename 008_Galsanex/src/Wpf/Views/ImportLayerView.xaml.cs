/*
 * Code-behind for a layer-import view that exposes its ImportLayerViewModel and presents this
 * UserControl through the IWinView interface. ViewModel prefers the bound field and otherwise
 * reads DataContext on the dispatcher thread. The IWinView members are explicit implementations
 * that pass straight through to the control's own properties and events, so callers holding only
 * the interface see and change the same state as WPF.
 */
using System.Windows;
using System.ComponentModel;
using System.Windows.Controls;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Wpf;
using Galsanex.ViewModel.Map;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using UserControl = System.Windows.Controls.UserControl;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// Interaction logic for ImportLayerView.xaml
    /// </summary>
    [AutoView(typeof(ImportLayerViewModel))]
    public partial class ImportLayerView : UserControl, IView<ImportLayerViewModel>, IWinView<ImportLayerViewModel>
    {
        /// <summary>
        /// ViewModel checks this field before DataContext; while it is null, the getter falls back
        /// to the DataContext.
        /// </summary>
        private ImportLayerViewModel? _boundViewModel;

        public ImportLayerView()
        {
            InitializeComponent();
        }

        public ImportLayerViewModel ViewModel
        {
            // Because of the null-forgiving operator, ViewModel can still return null when neither
            // the field nor DataContext holds an ImportLayerViewModel.
            get { return _boundViewModel ?? SafeCastDataContext()!; }
        }

        IViewModel IView.ViewModel => ViewModel;

        #region Helpers

        private ImportLayerViewModel? SafeCastDataContext()
        {
            // DataContext is a dependency property read on the control's dispatcher thread, so a
            // caller on another thread blocks in Dispatcher.Invoke until the read completes there.
            if (Dispatcher.CheckAccess()) return DataContext as ImportLayerViewModel;
            else return Dispatcher.Invoke(() => DataContext as ImportLayerViewModel);
        }

        void IView.BindViewModel(IViewModel viewModel)
        {
            // The cast throws InvalidCastException for any other view model type, so only an
            // ImportLayerViewModel can be bound through the non-generic interface.
            BindViewModel((ImportLayerViewModel) viewModel);
        }

        void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var viewModel = sender as ImportLayerViewModel;
        }

        #endregion Helpers

        #region IWinView implementation

        /// <summary>
        /// These explicit implementations are reachable only through IWinView and forward to the
        /// UserControl's own values; setters write straight through, so changes made via the
        /// interface affect the control's layout.
        /// </summary>
        double IWinView.ActualHeight
        {
            get { return ActualHeight; }
        }

        double IWinView.ActualWidth
        {
            get { return ActualWidth; }
        }

        double IWinView.Height
        {
            get { return Height; }
            set { Height = value; }
        }

        HorizontalAlignment IWinView.HorizontalAlignment
        {
            get { return HorizontalAlignment; }
            set { HorizontalAlignment = value; }
        }

        bool IWinView.IsFocused
        {
            get { return IsFocused; }
        }

        bool IWinView.IsVisible
        {
            get { return IsVisible; }
        }

        Thickness IWinView.Margin
        {
            get { return Margin; }
            set { Margin = value; }
        }

        double IWinView.MaxHeight
        {
            get { return MaxHeight; }
            set { MaxHeight = value; }
        }

        double IWinView.MaxWidth
        {
            get { return MaxWidth; }
            set { MaxWidth = value; }
        }

        double IWinView.MinHeight
        {
            get { return MinHeight; }
            set { MinHeight = value; }
        }

        double IWinView.MinWidth
        {
            get { return MinWidth; }
            set { MinWidth = value; }
        }

        object IWinView.Tag
        {
            get { return Tag; }
            set { Tag = value; }
        }

        VerticalAlignment IWinView.VerticalAlignment
        {
            get { return VerticalAlignment; }
            set { VerticalAlignment = value; }
        }

        Visibility IWinView.Visibility
        {
            get { return Visibility; }
            set { Visibility = value; }
        }

        double IWinView.Width
        {
            get { return Width; }
            set { Width = value; }
        }

        bool IWinView.IsLoaded
        {
            get { return IsLoaded; }
        }

        /// <summary>
        /// Events are forwarded by subscription, so a handler added through IWinView is attached to
        /// the control's own WPF event and receives the control as sender.
        /// </summary>
        event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
        {
            add { base.DataContextChanged += value; }
            remove { base.DataContextChanged -= value; }
        }

        event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
        {
            add { IsVisibleChanged += value; }
            remove { IsVisibleChanged -= value; }
        }

        event System.Windows.Input.MouseButtonEventHandler IWinView.MouseDown
        {
            add { base.MouseDown += value; }
            remove { base.MouseDown -= value; }
        }

        event System.Windows.Input.MouseButtonEventHandler IWinView.MouseUp
        {
            add { base.MouseUp += value; }
            remove { base.MouseUp -= value; }
        }

        event RoutedEventHandler IWinView.Loaded
        {
            add { base.Loaded += value; }
            remove { Loaded -= value; }
        }

        #endregion IWinView implementation
    }
}
