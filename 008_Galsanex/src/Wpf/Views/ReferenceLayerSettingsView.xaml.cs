/*
 * Code-behind for a user control that serves as the view for a ReferenceLayerSettingsViewModel and
 * presents itself through the IView and IWinView abstractions. The ViewModel property prefers the
 * view model held in _boundViewModel and otherwise reads the control's DataContext, moving that
 * read onto the dispatcher thread when it is called from another thread. The non-generic IView
 * members forward to the typed ones. The IWinView block maps each interface member onto the WPF
 * property or event of the same name, so callers can size, place, show and listen to the control
 * through that interface alone.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    [AutoView(typeof(Galsanex.ViewModel.Map.ReferenceLayerSettingsViewModel))]
    public partial class ReferenceLayerSettingsView : System.Windows.Controls.UserControl, IView<Galsanex.ViewModel.Map.ReferenceLayerSettingsViewModel>, IView, IWinView<Galsanex.ViewModel.Map.ReferenceLayerSettingsViewModel>, IWinView
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public ReferenceLayerSettingsView()
        {
            // Builds the element tree declared in the XAML; no view model is attached here, so
            // ViewModel returns null until a DataContext of the right type or a bound view model
            // is present.
            InitializeComponent();

        }

        #region [protected methods] ==============================================  

        /// <summary>
        /// Returns _boundViewModel when it is non-null, otherwise the DataContext cast, which
        /// yields null when the context is missing or of another type.
        /// </summary>
        public Galsanex.ViewModel.Map.ReferenceLayerSettingsViewModel ViewModel
        { get { return this._boundViewModel ?? this.SafeCastDataContext(); } }

        /// <summary>
        /// Satisfies the non-generic interface by returning the typed view model upcast to
        /// IViewModel.
        /// </summary>
        DorneBex.Mvvm.ViewModel.IViewModel Mvvm.Core.IView.ViewModel
        { get { return this.ViewModel; } }

        Galsanex.ViewModel.Map.ReferenceLayerSettingsViewModel _boundViewModel;
        
        private Galsanex.ViewModel.Map.ReferenceLayerSettingsViewModel SafeCastDataContext()
        {
            // DataContext is a dependency property that may only be read on the control's
            // dispatcher thread, so other threads block on Dispatcher.Invoke until the UI thread
            // returns the value.
            if (this.Dispatcher.CheckAccess())
                return this.DataContext as Galsanex.ViewModel.Map.ReferenceLayerSettingsViewModel;
            else
                return this.Dispatcher.Invoke<Galsanex.ViewModel.Map.ReferenceLayerSettingsViewModel>(() => this.DataContext as Galsanex.ViewModel.Map.ReferenceLayerSettingsViewModel);
        }

        void Mvvm.Core.IView.BindViewModel(DorneBex.Mvvm.ViewModel.IViewModel viewModel)
        {
            // A direct cast, so passing a view model of any other type throws InvalidCastException
            // rather than binding null.
            this.BindViewModel((Galsanex.ViewModel.Map.ReferenceLayerSettingsViewModel)viewModel);
        }

        private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var instance = sender as Galsanex.ViewModel.Map.ReferenceLayerSettingsViewModel;
        }


        #endregion [protected methods] ==========================================  

        #region [implement IWinView] ===============================================

        /// <summary>
        /// Each member below forwards to the WPF member of the same name; the event accessors add
        /// and remove handlers on the control itself, so a handler must be removed with the same
        /// delegate it was added with.
        /// </summary>
        double IWinView.ActualHeight => this.ActualHeight;

        double IWinView.ActualWidth => this.ActualWidth;

        double IWinView.Height
        { get => this.Height; set => this.Height = value; }

        HorizontalAlignment IWinView.HorizontalAlignment
        { get => this.HorizontalAlignment; set => this.HorizontalAlignment = value; }

        event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
        {
            add { this.DataContextChanged += value; }
            remove { this.DataContextChanged -= value; }
        }

        bool IWinView.IsFocused => this.IsFocused;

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

        System.Windows.Thickness IWinView.Margin
        { get => this.Margin; set => this.Margin = value; }

        double IWinView.MaxHeight 
        { get => this.MaxHeight; set => this.MaxHeight = value; }

        double IWinView.MaxWidth
        { get => this.MaxWidth; set => this.MaxWidth = value; }

        double IWinView.MinHeight
        { get => this.MinHeight; set => this.MinHeight = value; }

        double IWinView.MinWidth
        { get => this.MinWidth; set => this.MinWidth = value; }

        object IWinView.Tag
        { get => this.Tag; set => this.Tag = value; }

        event RoutedEventHandler IWinView.Loaded
        { add => this.Loaded += value; remove => this.Loaded -= value; }

        bool IWinView.IsVisible => this.IsVisible;

        bool IWinView.IsLoaded => this.IsLoaded;

        VerticalAlignment IWinView.VerticalAlignment
        { get => this.VerticalAlignment; set => this.VerticalAlignment = value; }

        Visibility IWinView.Visibility
        { get => this.Visibility; set => this.Visibility = value; }

        double IWinView.Width
        { get => this.Width; set => this.Width = value; }

        #endregion [implement IWinView] ===============================================
    }
}
