/*
 * Displays a clickable warning graphic whose IsToggled flag flips on each mouse-button release. It
 * starts with a yellow foreground and a black border. Its layout, visibility and event members are
 * exposed through explicit IWinView and IView implementations that forward to the control's own
 * WPF members.
 */
using DorneBex.Wpf;
using Mvvm.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ELBELIA.Alta.Views.VectorImages;

/// <summary>
/// Interaction logic for Warning.xaml
/// </summary>
public partial class Warning : UserControl, IWinView
{
    public Warning()
    {
        InitializeComponent();

        MouseUp += OnMouseUp;

        // SetCurrentValue changes the value without replacing any binding or style that sets these
        // brushes.
        SetCurrentValue(ForegroundProperty, Brushes.Yellow);
        SetCurrentValue(BorderBrushProperty, Brushes.Black);
    }

    public bool IsToggled
    {
        get { return (bool)GetValue(IsToggledProperty); }
        set { SetValue(IsToggledProperty, value); }
    }
    /// <summary>
    /// Defaults to false, and the IsToggled wrapper reads and writes it through GetValue and
    /// SetValue.
    /// </summary>
    public static DependencyProperty IsToggledProperty = DependencyProperty.Register("IsToggled", typeof(bool), typeof(Warning), new PropertyMetadata(false));
    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Any mouse button counts, and the event is not marked handled. For example, false becomes
        // true on the first release and false again on the second.
        IsToggled = !IsToggled;
    }

    /// <summary>
    /// Each explicit member forwards to the inherited element member, so interface callers see the
    /// same live values.
    /// </summary>
    object IWinView.Tag { get => Tag; set => Tag = value; }

    double IWinView.ActualWidth => ActualWidth;
    double IWinView.ActualHeight => ActualHeight;

    double IWinView.MinWidth { get => MinWidth; set => MinWidth = value; }
    double IWinView.MaxWidth { get => MaxWidth; set => MaxWidth = value; }
    double IWinView.MinHeight { get => MinHeight; set => MinHeight = value; }
    double IWinView.MaxHeight { get => MaxHeight; set => MaxHeight = value; }

    bool IWinView.IsFocused => IsFocused;

    bool IWinView.IsVisible => IsVisible;

    Visibility IWinView.Visibility { get => Visibility; set => Visibility = value; }
    HorizontalAlignment IWinView.HorizontalAlignment { get => HorizontalAlignment; set => HorizontalAlignment = value; }
    VerticalAlignment IWinView.VerticalAlignment { get => VerticalAlignment; set => VerticalAlignment = value; }
    Thickness IWinView.Margin { get => Margin; set => Margin = value; }

    event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
    {
        add { DataContextChanged += value; }
        remove { DataContextChanged -= value; }
    }
    event MouseButtonEventHandler IWinView.MouseDown
    {
        add { MouseDown += value; }
        remove { MouseDown -= value; }
    }
    /// <summary>
    /// Handlers added here join the same event the constructor subscribed to, so they run alongside
    /// the toggle.
    /// </summary>
    event MouseButtonEventHandler IWinView.MouseUp
    {
        add { MouseUp += value; }
        remove { MouseUp -= value; }
    }
    event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
    {
        add { IsVisibleChanged += value; }
        remove { IsVisibleChanged -= value; }
    }

    object IView.DataContext { get => DataContext; set => DataContext = value; }
}
