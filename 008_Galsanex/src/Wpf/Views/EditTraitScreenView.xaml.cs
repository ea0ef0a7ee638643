/*
 * Code-behind for a WPF view that the AutoView attribute ties to EditTraitScreenViewModel. It
 * exposes that view model through IView and passes a set of the element's sizes, layout values,
 * state flags and events through IWinView. The typed ViewModel getter prefers the stored
 * _boundViewModel and otherwise reads DataContext, moving that read onto the dispatcher thread
 * when the caller is on another thread. The untyped IView members delegate to the typed ones, so
 * both paths resolve to the same view model.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using System.ComponentModel;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// Interaction logic for EditTraitScreenView.xaml
    /// </summary>
    [AutoView(typeof(EditTraitScreenViewModel))]
    public partial class EditTraitScreenView : IView<EditTraitScreenViewModel>, IWinView<EditTraitScreenViewModel>
    {
        /// <summary>
        /// Takes precedence over DataContext in ViewModel when set; while it is null, every
        /// ViewModel read goes back to DataContext.
        /// </summary>
        private EditTraitScreenViewModel _boundViewModel;

        public EditTraitScreenView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Yields null when the field is null and DataContext is not an EditTraitScreenViewModel,
        /// because the as cast returns null for any other type.
        /// </summary>
        public EditTraitScreenViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

        IViewModel IView.ViewModel => ViewModel;

        /// <summary>
        /// Get the data context on the dispatcher thread if needed
        /// </summary>
        /// <returns>The data context object as a view model type</returns>
        private EditTraitScreenViewModel SafeCastDataContext()
        {
            // DataContext is a dependency property, so it can only be read on the thread that owns
            // this element; Invoke blocks the caller until the dispatcher has run the read and
            // returned its result.
            if (Dispatcher.CheckAccess())
            {
                return DataContext as EditTraitScreenViewModel;
            }
            else
            {
                return Dispatcher.Invoke(() => DataContext as EditTraitScreenViewModel);
            }
        }

        void IView.BindViewModel(IViewModel viewModel)
        {
            // Direct cast, so passing a view model of another type throws InvalidCastException.
            BindViewModel((EditTraitScreenViewModel)viewModel);
        }

        /// <summary>
        /// Watch for property changes passing events back when needed.
        /// </summary>
        /// <param name="sender">The view model that triggered the event</param>
        /// <param name="e">The data of the event</param>
        private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var viewModel = sender as EditTraitScreenViewModel;
        }

        #region IWinView implementation

        /// <summary>
        /// Each IWinView member below reads or writes the same-named member of the underlying WPF
        /// element, so changes made through the interface change the real control.
        /// </summary>
        double IWinView.ActualHeight => ActualHeight;

        double IWinView.ActualWidth => ActualWidth;

        double IWinView.Height { get => Height; set => Height = value; }

        System.Windows.HorizontalAlignment IWinView.HorizontalAlignment { get => HorizontalAlignment; set => HorizontalAlignment = value; }

        bool IWinView.IsFocused => IsFocused;

        bool IWinView.IsVisible => IsVisible;

        System.Windows.Thickness IWinView.Margin { get => Margin; set => Margin = value; }

        double IWinView.MaxHeight { get => MaxHeight; set => MaxHeight = value; }

        double IWinView.MaxWidth { get => MaxWidth; set => MaxWidth = value; }

        double IWinView.MinHeight { get => MinHeight; set => MinHeight = value; }

        double IWinView.MinWidth { get => MinWidth; set => MinWidth = value; }

        object IWinView.Tag { get => Tag; set => Tag = value; }

        System.Windows.VerticalAlignment IWinView.VerticalAlignment { get => VerticalAlignment; set => VerticalAlignment = value; }

        System.Windows.Visibility IWinView.Visibility { get => Visibility; set => Visibility = value; }

        double IWinView.Width { get => Width; set => Width = value; }

        bool IWinView.IsLoaded => IsLoaded;

        event System.Windows.DependencyPropertyChangedEventHandler IWinView.DataContextChanged
        {
            // The interface event attaches to the element's own event, so a handler added through
            // the interface can be removed directly, and the other way round.
            add => DataContextChanged += value;
            remove => DataContextChanged -= value;
        }

        event System.Windows.DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
        {
            add => IsVisibleChanged += value;
            remove => IsVisibleChanged -= value;
        }

        event System.Windows.Input.MouseButtonEventHandler IWinView.MouseDown
        {
            add => MouseDown += value;
            remove => MouseDown -= value;
        }

        event System.Windows.Input.MouseButtonEventHandler IWinView.MouseUp
        { 
            add => MouseUp += value;
            remove => MouseUp -= value;
        }

        event System.Windows.RoutedEventHandler IWinView.Loaded
        { add => Loaded += value;
            remove => Loaded -= value;
        }
        #endregion
    }
}
