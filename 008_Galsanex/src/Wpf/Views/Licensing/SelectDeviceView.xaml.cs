/*
 * Code-behind for the licensing view that the AutoView attribute pairs with SelectDeviceViewModel.
 * It exposes that view model through IView, and the control's size, alignment, visibility and
 * input events through IWinView. The typed ViewModel property takes the held instance if present
 * and otherwise casts DataContext, which is read on the UI thread even when the property is called
 * from elsewhere. IView.BindViewModel narrows the view model to SelectDeviceViewModel before
 * binding. The remaining explicit interface members forward to the same-named inherited WPF
 * members, so reading or writing through the interface works on the real control.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using Galsanex.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Galsanex.Wpf.Views.Licensing
{
    [AutoView(typeof(SelectDeviceViewModel))]
    public partial class SelectDeviceView : UserControl, IView<SelectDeviceViewModel>, IWinView<SelectDeviceViewModel>
    {

        public SelectDeviceView()
        {
            this.InitializeComponent();
        }


        /// <summary>
        /// Held view model; while null, ViewModel recomputes its value from DataContext on each
        /// access instead of caching it.
        /// </summary>
        private SelectDeviceViewModel? _boundViewModel;

        public SelectDeviceViewModel? ViewModel { get { return this._boundViewModel ?? this.SafeCastDataContext(); } }

        IViewModel? IView.ViewModel { get { return this.ViewModel; } }

        private SelectDeviceViewModel? SafeCastDataContext()
        {
            // DataContext belongs to the dispatcher thread. A call from another thread is
            // marshalled with Dispatcher.Invoke, which blocks until the UI thread returns the cast
            // value.
            if (!this.Dispatcher.CheckAccess())
            {
                return this.Dispatcher.Invoke(() => this.DataContext as SelectDeviceViewModel);
            }

            // On the UI thread the cast happens directly; a DataContext of a different type, or
            // none, gives null.
            return this.DataContext as SelectDeviceViewModel;
        }

        void IView.BindViewModel(IViewModel viewModel)
        {
            // Passing any other IViewModel makes this cast throw InvalidCastException, so this
            // view accepts only a SelectDeviceViewModel.
            this.BindViewModel((SelectDeviceViewModel)viewModel);
        }

        private void WhenViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs? e)
        {
            var viewModel = sender as SelectDeviceViewModel;
        }

        /// <summary>
        /// Each explicit IWinView member that follows returns, or sets, the inherited WPF member of
        /// the same name. Writes such as Visibility or Margin therefore act on the control
        /// immediately, and ActualHeight and ActualWidth reflect the last layout pass.
        /// </summary>
        double IWinView.ActualHeight { get { return this.ActualHeight; } }

        double IWinView.ActualWidth { get { return this.ActualWidth; } }

        double IWinView.Height { get { return this.Height; } set { this.Height = value; } }

        HorizontalAlignment IWinView.HorizontalAlignment { get { return this.HorizontalAlignment; } set { this.HorizontalAlignment = value; } }

        bool IWinView.IsFocused { get { return this.IsFocused; } }

        bool IWinView.IsVisible { get { return this.IsVisible; } }

        Thickness IWinView.Margin { get { return this.Margin; } set { this.Margin = value; } }

        double IWinView.MaxHeight { get { return this.MaxHeight; } set { this.MaxHeight = value; } }

        double IWinView.MaxWidth { get { return this.MaxWidth; } set { this.MaxWidth = value; } }

        double IWinView.MinHeight { get { return this.MinHeight; } set { this.MinHeight = value; } }

        double IWinView.MinWidth { get { return this.MinWidth; } set { this.MinWidth = value; } }

        object IWinView.Tag { get { return this.Tag; } set { this.Tag = value; } }

        VerticalAlignment IWinView.VerticalAlignment { get { return this.VerticalAlignment; } set { this.VerticalAlignment = value; } }

        Visibility IWinView.Visibility { get { return this.Visibility; } set { this.Visibility = value; } }

        double IWinView.Width { get { return this.Width; } set { this.Width = value; } }

        bool IWinView.IsLoaded { get { return this.IsLoaded; } }

        event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
        {
            // Add and remove pass the handler straight through to the WPF event, so subscriptions
            // made through the interface are the control's own.
            add { this.DataContextChanged += value; }
            remove { this.DataContextChanged -= value; }
        }

        event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
        {
            add { this.IsVisibleChanged += value; }
            remove { this.IsVisibleChanged -= value; }
        }

        event System.Windows.Input.MouseButtonEventHandler IWinView.MouseDown
        {
            add { this.MouseDown += value; }
            remove { this.MouseDown -= value; }
        }

        event System.Windows.Input.MouseButtonEventHandler IWinView.MouseUp
        {
            add { this.MouseUp += value; }
            remove { this.MouseUp -= value; }
        }

        event RoutedEventHandler IWinView.Loaded
        {
            // Loaded is raised when the control enters the visual tree, so a late subscriber waits
            // for the next time that happens; IsLoaded above lets a caller tell whether that has
            // already occurred.
            add { this.Loaded += value; }
            remove { this.Loaded -= value; }
        }
    }
}
