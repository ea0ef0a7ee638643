/*
 * A sliding menu drawer whose open state follows IsEnabled. Enabling it makes the control opaque
 * and slides the inner border into place. Disabling it slides the border off one edge, fades the
 * control out and then collapses it. HorizontalContentAlignment picks the edge: Right uses the
 * right edge and any other value uses the left. A mouse-up on the visible drawer closes it, trying
 * the main view model's flag first, then a binding on IsEnabled, then a direct hide. Items receive
 * the drawer's icon height when they load.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views;

/// <summary>
/// Interaction logic for MenuDrawer.xaml
/// </summary>
public partial class MenuDrawer : UserControl
{
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(System.Collections.IEnumerable), typeof(MenuDrawer), new PropertyMetadata(null));

    public static readonly DependencyProperty HeaderTextProperty =
        DependencyProperty.Register(nameof(HeaderText), typeof(string), typeof(MenuDrawer), new PropertyMetadata(null));

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(MenuDrawer), new PropertyMetadata(null));


    /// <summary>
    /// Fade-out animation reused across hides. It stays null until the first HideMenu, and that
    /// null is what makes the first hide instant.
    /// </summary>
    private DoubleAnimation _opacityAnimation;

    public MenuDrawer()
    {
        InitializeComponent();

        // IsEnabled doubles as the open/closed switch, so every enable change drives ShowMenu or
        // HideMenu.
        this.IsEnabledChanged += OnIsEnabledChanged;

        // The hide offsets depend on ActualWidth, so the initial hide waits until the border has
        // been loaded.
        MenuDrawerBorder.Loaded += OnMenuLoaded;
    }

    /// <summary>
    /// Plain CLR property, not bindable. A value of 0 or less leaves every item at its own default
    /// height.
    /// </summary>
    public double MenuItemIconHeight { get; set; }

    public System.Collections.IEnumerable ItemsSource
    {
        get => (System.Collections.IEnumerable)this.GetValue(ItemsSourceProperty);
        set => this.SetValue(ItemsSourceProperty, value);
    }

    public string HeaderText
    {
        get => (string)this.GetValue(HeaderTextProperty);
        set => this.SetValue(HeaderTextProperty, value);
    }

    public string Title
    {
        get => (string)this.GetValue(TitleProperty);
        set => this.SetValue(TitleProperty, value);
    }


    private void OnIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if ((bool)e.NewValue)
        {
            this.ShowMenu();
        }
        else
        {
            this.HideMenu();
        }
    }

    private void OnMenuLoaded(object sender, RoutedEventArgs e)
    {
        if (!IsEnabled)
        {
            // A drawer that starts disabled is hidden at once, with no animation, so it does not
            // flash on screen.
            this.HideMenu(0);
        }
    }

    private void ShowMenu()
    {
        // Opacity jumps to 1 almost immediately, so only the margin slide is visibly animated.
        var opacityAnimation = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(1)));

        this.SetCurrentValue(VisibilityProperty, Visibility.Visible);
        BeginAnimation(OpacityProperty, opacityAnimation);

        ThicknessAnimation moveAnimation;

        if (this.HorizontalContentAlignment == HorizontalAlignment.Right)
        {
            // With no From value, the margin animates from wherever it currently is back to zero
            // over 150 ms.
            moveAnimation = new ThicknessAnimation(new Thickness(0, 0, 0, 0), new Duration(TimeSpan.FromMilliseconds(150)));
        }
        else
        {
            // Left-side drawers start one border width off the left edge. For example, a 300-wide
            // border slides from left margin -300 to 0.
            moveAnimation = new ThicknessAnimation(new Thickness(-MenuDrawerBorder.ActualWidth, 0, 0, 0), new Thickness(0), new Duration(TimeSpan.FromMilliseconds(150)));
        }

        MenuDrawerBorder.BeginAnimation(FrameworkElement.MarginProperty, moveAnimation);
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);

        // Only a drawer that is currently showing is closed.
        if (IsVisible)
        {
            if (this.DataContext is MainViewModel mainViewModel)
            {
                mainViewModel.IsMenuVisible = false;
                return;
            }

            // A resolved source property means IsEnabled is bound, so switching it off lets the
            // enable change run HideMenu.
            var sourcePropertyName = GetBindingExpression(IsEnabledProperty)?.ResolvedSourcePropertyName;
            if (sourcePropertyName != null)
            {
                this.SetValue(IsEnabledProperty, false);
                return;
            }

            HideMenu();
        }
    }

    private void HideMenu(int? duration = null)
    {
        // The control is kept visible while the border slides out. It collapses only after the
        // fade or in the instant branch.
        this.SetCurrentValue(VisibilityProperty, Visibility.Visible);

        ThicknessAnimation moveAnimation;

        // The slide takes 100 ms by default. The very first hide is forced to 0 so the drawer
        // starts off-screen without motion.
        var d = duration ?? 100;
        if (_opacityAnimation == null)
        {
            d = 0;
        }

        if (this.HorizontalContentAlignment == HorizontalAlignment.Right)
        {
            // A negative right margin equal to the border width pushes the border past the right
            // edge.
            moveAnimation = new ThicknessAnimation(new Thickness(0), new Thickness(0, 0, -MenuDrawerBorder.ActualWidth, 0), new Duration(TimeSpan.FromMilliseconds(d)));
        }
        else
        {
            moveAnimation = new ThicknessAnimation(new Thickness(0), new Thickness(-MenuDrawerBorder.ActualWidth, 0, 0, 0), new Duration(TimeSpan.FromMilliseconds(d)));
        }

        MenuDrawerBorder.BeginAnimation(FrameworkElement.MarginProperty, moveAnimation);

        if (_opacityAnimation == null)
        {
            _opacityAnimation = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromMilliseconds(150)));
        }
        else
        {
            // The handler is unhooked before being hooked again, so repeated hides leave exactly
            // one Completed handler.
            _opacityAnimation.Completed -= WhenAnimationCompletes;
        }
        _opacityAnimation.Completed += WhenAnimationCompletes;

        // With no slide time, the control is made transparent and collapsed directly instead of
        // waiting for Completed.
        if (d == 0)
        {
            this.SetValue(OpacityProperty, 0.0);
            this.SetCurrentValue(VisibilityProperty, Visibility.Collapsed);
        }
        else
        {
            BeginAnimation(OpacityProperty, _opacityAnimation);
        }
    }

    private void WhenAnimationCompletes(object sender, EventArgs e)
    {
        // Runs when the 150 ms fade ends, so the hidden drawer stops taking part in layout and
        // input.
        this.SetCurrentValue(VisibilityProperty, Visibility.Collapsed);
    }

    private void OnMenuItemLoaded(object sender, RoutedEventArgs e)
    {
        // Items keep their own height unless the drawer was given a positive one.
        if (this.MenuItemIconHeight > 0)
        {
            if (sender is MenuDrawerItem menuDrawerItem)
            {
                menuDrawerItem.IconHeight = this.MenuItemIconHeight;
            }
        }
    }
}
