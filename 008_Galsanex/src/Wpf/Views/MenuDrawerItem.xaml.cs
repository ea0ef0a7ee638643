/*
 * A menu entry control that exposes a text brush and an icon height as dependency properties, so
 * XAML can bind them. MenuDrawer overwrites the icon height when the item loads, if the drawer's
 * own MenuItemIconHeight is positive.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Galsanex.Wpf.Views;

/// <summary>
/// Interaction logic for MenuDrawerItem.xaml
/// </summary>
public partial class MenuDrawerItem : UserControl
{
    public static readonly DependencyProperty TextForegroundProperty =
        DependencyProperty.Register(nameof(TextForeground),typeof(Brush),typeof(MenuDrawerItem), new PropertyMetadata(null));

    /// <summary>
    /// The 48 default applies unless the owning drawer supplies a positive height.
    /// </summary>
    public static readonly DependencyProperty IconHeightProperty =
        DependencyProperty.Register(nameof(IconHeight), typeof(double), typeof(MenuDrawerItem), new PropertyMetadata(48.0));


    public MenuDrawerItem()
    {
        InitializeComponent();
    }

    public Brush TextForeground
    {
        get => (Brush)GetValue(TextForegroundProperty);
        set => SetValue(TextForegroundProperty, value);
    }

    public double IconHeight
    {
        get => (double)GetValue(IconHeightProperty);
        set => SetValue(IconHeightProperty, value);
    }


    private void OnMenuItemIconLoaded(object sender, RoutedEventArgs e)
    {
    }
}
