/*
 * Code-behind for the view that the AutoView attribute pairs with ImportViewModel. It serves that
 * view model, and the control itself, through the IView and IWinView interfaces. ViewModel uses
 * the held instance when set and otherwise casts DataContext, marshalling the read onto the UI
 * thread if it is called from elsewhere. Binding enters through IView.BindViewModel, which narrows
 * the view model type before passing it on. Every other member is an explicit interface
 * implementation that forwards to the inherited WPF property or event, so callers never need the
 * concrete control type.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using Galsanex.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Galsanex.Wpf.Views.Import
{
    [AutoView(typeof(ImportViewModel))]
    public partial class ImportView : UserControl, IView<ImportViewModel>, IWinView<ImportViewModel>
    {

        public ImportView()
        {
            this.InitializeComponent();
        }


        /// <summary>
        /// Held view model. When it is null, ViewModel derives its value from DataContext on every
        /// read, so the value tracks DataContext rather than being cached.
        /// </summary>
        private ImportViewModel? _boundViewModel;

        public ImportViewModel? ViewModel { get { return this._boundViewModel ?? this.SafeCastDataContext(); } }

        IViewModel? IView.ViewModel { get { return this.ViewModel; } }

        private ImportViewModel? SafeCastDataContext()
        {
            // CheckAccess is false off the UI thread, where reading a dependency property such as
            // DataContext would throw. Dispatcher.Invoke runs the read on the UI thread and waits
            // for its result.
            if (!this.Dispatcher.CheckAccess())
            {
                return this.Dispatcher.Invoke(() => this.DataContext as ImportViewModel);
            }

            // The as-cast returns null for a missing DataContext or one of another type. Callers
            // of ViewModel must therefore handle null.
            return this.DataContext as ImportViewModel;
        }

        void IView.BindViewModel(IViewModel viewModel)
        {
            // The cast throws InvalidCastException for any view model other than an
            // ImportViewModel, so a wrong pairing fails at bind time rather than later.
            this.BindViewModel((ImportViewModel)viewModel);
        }

        private void WhenViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs? e)
        {
            var viewModel = sender as ImportViewModel;
        }

        /// <summary>
        /// The explicit IWinView members below each return, or assign, the inherited WPF member of
        /// the same name. ActualHeight and ActualWidth are read-only results of layout, while
        /// Height, Width and the other setters change the control directly.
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
            // Event accessors hand handlers to the WPF event unchanged, so a handler added and
            // then removed through the interface leaves no subscription behind.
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
            // The control only raises Loaded when it enters the visual tree, so a handler attached
            // later waits for the next time that happens; callers can read IsLoaded first.
            add { this.Loaded += value; }
            remove { this.Loaded -= value; }
        }
    }
}
