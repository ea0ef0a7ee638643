/*
 * Code-behind that ties a WPF view to ApplicationPreferencesViewModel and only handles that
 * wiring. ViewModel returns the bound instance if one is set, else DataContext cast to that type.
 * The cast is read on the UI thread, so a DataContext of any other type gives null. The explicit
 * IWinView members forward layout properties and event subscriptions to the element, so callers
 * can position, show and observe the view through the interface.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    [AutoView(typeof(ApplicationPreferencesViewModel))]
    public partial class ApplicationPreferencesView : IView<ApplicationPreferencesViewModel>, IWinView<ApplicationPreferencesViewModel>
    {
        /// <summary>
        /// Preferred over DataContext by ViewModel; while it stays null, each read of ViewModel
        /// repeats the DataContext cast.
        /// </summary>
        private ApplicationPreferencesViewModel? _boundViewModel;

        public ApplicationPreferencesView()
        {
            // Builds the element tree from the paired XAML before any member touches named
            // elements.
            InitializeComponent();
        }

        //Redistributed code

        public new ApplicationPreferencesViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();
        /// <summary>
        /// Lets code that holds only IView reach the same typed instance without a cast of its own.
        /// </summary>
        IViewModel IView.ViewModel => ViewModel;
        private ApplicationPreferencesViewModel? SafeCastDataContext()
        {
            // Reading DataContext off the UI thread throws, so from another thread the cast runs
            // through Dispatcher.Invoke, which blocks the caller until the UI thread finishes it.
            if (Dispatcher.CheckAccess())
                return DataContext as ApplicationPreferencesViewModel;
            else
                return Dispatcher.Invoke(() => DataContext as ApplicationPreferencesViewModel);
        }
        //it is strongly suggested to call BindViewModel in Constructor
        void IView.BindViewModel(IViewModel viewModel) => BindViewModel((ApplicationPreferencesViewModel)viewModel);

        private void WhenViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _ = sender as ApplicationPreferencesViewModel;
        }

        /// <summary>
        /// Every IWinView property below is a direct pass-through to the inherited WPF property of
        /// the same name on this element.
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
        object? IWinView.Tag { get => Tag; set => Tag = value; }
        VerticalAlignment IWinView.VerticalAlignment { get => VerticalAlignment; set => VerticalAlignment = value; }
        Visibility IWinView.Visibility { get => Visibility; set => Visibility = value; }
        double IWinView.Width { get => Width; set => Width = value; }

        bool IWinView.IsLoaded => IsLoaded;

        /// <summary>
        /// The event accessors attach and detach the caller's handler on the element's own events,
        /// so the same delegate is raised by WPF.
        /// </summary>
        event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
        {
            add => DataContextChanged += value;
            remove => DataContextChanged -= value;
        }

        event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
        {
            add => base.IsVisibleChanged += value;
            remove => base.IsVisibleChanged -= value;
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
            add => base.Loaded += value;
            remove => Loaded -= value;
        }
    }
}
