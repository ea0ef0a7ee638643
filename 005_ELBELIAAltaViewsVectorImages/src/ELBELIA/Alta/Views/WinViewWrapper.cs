/*
 * Adapts any WPF FrameworkElement to the IWinView interface by forwarding each property get, set
 * and event subscription straight to the wrapped element, holding no state beyond that one
 * reference. Callers normally go through Wrap, which returns the element itself when it already
 * implements IWinView and only otherwise allocates a wrapper. Because nothing is cached, reads
 * always reflect the element's live values and handlers attach to the element's own events.
 */
using DorneBex.Wpf;
using Mvvm.Core;
using System.Windows;
using System.Windows.Input;

namespace ELBELIA.Alta.Views
{
    public class WinViewWrapper : IWinView
    {
        /// <summary>
        /// Rejects null up front so every forwarding member can dereference Element without further
        /// checks.
        /// </summary>
        public WinViewWrapper(FrameworkElement element)
        {
            if (element is null)
                throw new System.ArgumentNullException(nameof(element));

            Element = element;
        }

        /// <summary>
        /// Set once in the constructor and never replaced, so all members act on the same element
        /// for the wrapper's lifetime.
        /// </summary>
        public System.Windows.FrameworkElement Element { get; }
        public bool IsEnabled
        {
            get => Element.IsEnabled;
            set => Element.IsEnabled = value;
        }

        /// <summary>
        /// Handlers go directly onto the element, so one added through a wrapper can be removed
        /// through another wrapper of the same element, or on the element itself.
        /// </summary>
        public event DependencyPropertyChangedEventHandler IsVisibleChanged
        {
            add => Element.IsVisibleChanged += value;
            remove => Element.IsVisibleChanged -= value;
        }

        public VerticalAlignment VerticalAlignment
        {
            get => Element.VerticalAlignment;
            set => Element.VerticalAlignment = value;
        }

        public Thickness Margin
        {
            get => Element.Margin;
            set => Element.Margin = value;
        }

        public bool IsFocused => Element.IsFocused;

        public HorizontalAlignment HorizontalAlignment
        {
            get => Element.HorizontalAlignment;
            set => Element.HorizontalAlignment = value;
        }

        /// <summary>
        /// This is the requested height; NaN means automatic sizing, which differs from the
        /// laid-out ActualHeight below.
        /// </summary>
        public double Height
        {
            get => Element.Height;
            set => Element.Height = value;
        }

        public double MinWidth
        {
            get => Element.MinWidth;
            set => Element.MinWidth = value;
        }

        public double MinHeight
        {
            get => Element.MinHeight;
            set => Element.MinHeight = value;
        }

        public double MaxWidth
        {
            get => Element.MaxWidth;
            set => Element.MaxWidth = value;
        }

        public double MaxHeight
        {
            get => Element.MaxHeight;
            set => Element.MaxHeight = value;
        }

        public Visibility Visibility
        {
            get => Element.Visibility;
            set => Element.Visibility = value;
        }

        public double Width
        {
            get => Element.Width;
            set => Element.Width = value;
        }

        public object Tag
        {
            get => Element.Tag;
            set => Element.Tag = value;
        }

        public event MouseButtonEventHandler MouseDown
        {
            add => Element.MouseDown += value;
            remove => Element.MouseDown -= value;
        }

        public event MouseEventHandler MouseEnter
        {
            add => Element.MouseEnter += value;
            remove => Element.MouseEnter -= value;
        }

        public event MouseEventHandler MouseLeave
        {
            add => Element.MouseLeave += value;
            remove => Element.MouseLeave -= value;
        }

        public event MouseButtonEventHandler MouseUp
        {
            add => Element.MouseUp += value;
            remove => Element.MouseUp -= value;
        }

        public bool IsVisible => Element.IsVisible;

        public bool IsLoaded => Element.IsLoaded;

        public event RoutedEventHandler Loaded
        {
            add => Element.Loaded += value;
            remove => Element.Loaded -= value;
        }

        public object DataContext
        {
            get => Element.DataContext;
            set => Element.DataContext = value;
        }

        public event DependencyPropertyChangedEventHandler DataContextChanged
        {
            add => Element.DataContextChanged += value;
            remove => Element.DataContextChanged -= value;
        }

        /// <summary>
        /// Layout computes these, so they stay 0 until the element has been measured and arranged.
        /// </summary>
        public double ActualWidth => Element.ActualWidth;

        public double ActualHeight => Element.ActualHeight;

        /// <summary>
        /// A control that already implements IWinView comes back as the same instance, while a
        /// plain Border gets a new wrapper. Null fails the type test, reaches the constructor and
        /// throws ArgumentNullException.
        /// </summary>
        public static IWinView Wrap(FrameworkElement element)
        {
            if (element is IWinView)
                return element as IWinView;
            return new WinViewWrapper(element);
        }
    }
}
