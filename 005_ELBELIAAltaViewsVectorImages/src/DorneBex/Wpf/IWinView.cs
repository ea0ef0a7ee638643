using System.Windows;
using System.Windows.Input;

namespace DorneBex.Wpf
{
    /// <summary>
    /// A WPF view as the view host sees it: the size, layout, visibility and events of the element
    /// that shows it.
    /// </summary>
    public interface IWinView : global::Mvvm.Core.IView
    {
        double ActualHeight { get; }
        double ActualWidth { get; }
        double Height { get; set; }
        double Width { get; set; }
        double MinHeight { get; set; }
        double MinWidth { get; set; }
        double MaxHeight { get; set; }
        double MaxWidth { get; set; }
        HorizontalAlignment HorizontalAlignment { get; set; }
        VerticalAlignment VerticalAlignment { get; set; }
        Thickness Margin { get; set; }
        Visibility Visibility { get; set; }
        object Tag { get; set; }
        bool IsFocused { get; }
        bool IsVisible { get; }
        bool IsLoaded { get; }

        event DependencyPropertyChangedEventHandler DataContextChanged;
        event DependencyPropertyChangedEventHandler IsVisibleChanged;
        event RoutedEventHandler Loaded;
        event MouseButtonEventHandler MouseDown;
        event MouseButtonEventHandler MouseUp;
    }

    /// <summary>
    /// A WPF view bound to a view model of type T.
    /// </summary>
    public interface IWinView<out T> : IWinView, IView<T>
    {
    }
}
