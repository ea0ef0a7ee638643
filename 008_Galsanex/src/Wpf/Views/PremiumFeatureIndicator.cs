/*
 * Wraps content and marks it locked when the current access level from IUserAccessService is below
 * RequiredAccess. The control subscribes to UserAccessUpdated on Loaded and unsubscribes on
 * Unloaded. It recomputes the read-only IsLocked on load, on each access update and whenever
 * RequiredAccess changes. While locked, a left click is stopped in the preview phase, the
 * template's badge briefly grows and shrinks back, and the service is asked to show a notification
 * that passes the feature name. The indicator, badge and overlay properties are not read by this
 * code; they hold values for the control template.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Galsanex.Services;

namespace Galsanex.Wpf.Views;

public class PremiumFeatureIndicator : ContentControl
{
    /// <summary>
    /// Element named BadgeBorder in the applied template. It is null when the template has none,
    /// and then FlashBadge does nothing.
    /// </summary>
    private FrameworkElement _badge;

    /// <summary>
    /// Registered read-only, so only this class can set IsLocked, through this key; other code and
    /// bindings can only read it.
    /// </summary>
    private static readonly DependencyPropertyKey IsLockedPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(IsLocked),
            typeof(bool),
            typeof(PremiumFeatureIndicator),
            new PropertyMetadata(false)
        );

    public static readonly DependencyProperty IsLockedProperty =
        IsLockedPropertyKey.DependencyProperty;

    /// <summary>
    /// Defaults to UserAccessLevel.Premium, and a change recomputes IsLocked immediately.
    /// </summary>
    public static readonly DependencyProperty RequiredAccessProperty =
        DependencyProperty.Register(
            nameof(RequiredAccess),
            typeof(UserAccessLevel),
            typeof(PremiumFeatureIndicator),
            new PropertyMetadata(
                UserAccessLevel.Premium,
                OnRequiredAccessChanged
            )
        );

    public static readonly DependencyProperty IndicatorCharacterProperty =
        DependencyProperty.Register(
            nameof(IndicatorCharacter),
            typeof(string),
            typeof(PremiumFeatureIndicator),
            new PropertyMetadata("★")
        );

    public static readonly DependencyProperty BadgeBackgroundProperty =
        DependencyProperty.Register(
            nameof(BadgeBackground),
            typeof(Brush),
            typeof(PremiumFeatureIndicator),
            new PropertyMetadata(null)
        );

    public static readonly DependencyProperty BadgeForegroundProperty =
        DependencyProperty.Register(
            nameof(BadgeForeground),
            typeof(Brush),
            typeof(PremiumFeatureIndicator),
            new PropertyMetadata(Brushes.White)
        );

    public static readonly DependencyProperty BadgeFontSizeProperty =
        DependencyProperty.Register(
            nameof(BadgeFontSize),
            typeof(double),
            typeof(PremiumFeatureIndicator),
            new PropertyMetadata(14.0)
        );

    public static readonly DependencyProperty BadgeMarginProperty =
        DependencyProperty.Register(
            nameof(BadgeMargin),
            typeof(Thickness),
            typeof(PremiumFeatureIndicator),
            new PropertyMetadata(new Thickness(0))
        );

    /// <summary>
    /// CornerRadius takes top-left, top-right, bottom-right, bottom-left, so the default rounds
    /// only the bottom-left corner.
    /// </summary>
    public static readonly DependencyProperty BadgeCornerRadiusProperty =
        DependencyProperty.Register(
            nameof(BadgeCornerRadius),
            typeof(CornerRadius),
            typeof(PremiumFeatureIndicator),
            new PropertyMetadata(new CornerRadius(0, 0, 0, 4))
        );

    public static readonly DependencyProperty OverlayBackgroundProperty =
        DependencyProperty.Register(
            nameof(OverlayBackground),
            typeof(Brush),
            typeof(PremiumFeatureIndicator),
            new PropertyMetadata(Brushes.Transparent)
        );

    public static readonly DependencyProperty FeatureNameProperty =
        DependencyProperty.Register(
            nameof(FeatureName),
            typeof(string),
            typeof(PremiumFeatureIndicator),
            new PropertyMetadata(string.Empty)
        );

    /// <summary>
    /// Resolved from App.Ioc on every access, and null when App.Ioc is null.
    /// </summary>
    private static IUserAccessService UserAccessService => App.Ioc?.Get<IUserAccessService>();

    /// <summary>
    /// Overriding the default style key makes WPF look up this type's own style, whose template
    /// OnApplyTemplate searches for the badge.
    /// </summary>
    static PremiumFeatureIndicator()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(PremiumFeatureIndicator),
            new FrameworkPropertyMetadata(typeof(PremiumFeatureIndicator))
        );
    }

    /// <summary>
    /// The subscription to the access service waits for Loaded and is removed on Unloaded, so it is
    /// held only while the control is loaded.
    /// </summary>
    public PremiumFeatureIndicator()
    {
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        // Get the badge element from the template
        _badge = GetTemplateChild("BadgeBorder") as FrameworkElement;
    }

    public bool IsLocked
    {
        get => (bool)GetValue(IsLockedProperty);
        private set => SetValue(IsLockedPropertyKey, value);
    }

    public UserAccessLevel RequiredAccess
    {
        get => (UserAccessLevel)GetValue(RequiredAccessProperty);
        set => SetValue(RequiredAccessProperty, value);
    }

    private static void OnRequiredAccessChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is PremiumFeatureIndicator indicator)
        {
            indicator.UpdateLockedState();
        }
    }

    public string IndicatorCharacter
    {
        get => (string)GetValue(IndicatorCharacterProperty);
        set => SetValue(IndicatorCharacterProperty, value);
    }

    public Brush BadgeBackground
    {
        get => (Brush)GetValue(BadgeBackgroundProperty);
        set => SetValue(BadgeBackgroundProperty, value);
    }

    public Brush BadgeForeground
    {
        get => (Brush)GetValue(BadgeForegroundProperty);
        set => SetValue(BadgeForegroundProperty, value);
    }

    public double BadgeFontSize
    {
        get => (double)GetValue(BadgeFontSizeProperty);
        set => SetValue(BadgeFontSizeProperty, value);
    }

    public Thickness BadgeMargin
    {
        get => (Thickness)GetValue(BadgeMarginProperty);
        set => SetValue(BadgeMarginProperty, value);
    }

    public CornerRadius BadgeCornerRadius
    {
        get => (CornerRadius)GetValue(BadgeCornerRadiusProperty);
        set => SetValue(BadgeCornerRadiusProperty, value);
    }

    public Brush OverlayBackground
    {
        get => (Brush)GetValue(OverlayBackgroundProperty);
        set => SetValue(OverlayBackgroundProperty, value);
    }

    public string FeatureName
    {
        get => (string)GetValue(FeatureNameProperty);
        set => SetValue(FeatureNameProperty, value);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (UserAccessService != null)
        {
            UserAccessService.UserAccessUpdated += OnUserAccessUpdated;
        }

        // Runs after subscribing, so the state is current even if no update event ever arrives.
        UpdateLockedState();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (UserAccessService != null)
        {
            UserAccessService.UserAccessUpdated -= OnUserAccessUpdated;
        }
    }

    /// <summary>
    /// The event is not assumed to arrive on the UI thread. Dispatcher.Invoke runs the update on
    /// the control's thread, which setting the IsLocked dependency property requires, and blocks
    /// the raising thread until the update finishes.
    /// </summary>
    private void OnUserAccessUpdated(object sender, EventArgs e)
    {
        Dispatcher.Invoke(UpdateLockedState);
    }

    /// <summary>
    /// This is a lifted comparison on a nullable level. With no service, currentAccess is null, the
    /// comparison is false and the content stays unlocked. Otherwise the result follows the enum's
    /// numeric order of levels.
    /// </summary>
    private void UpdateLockedState()
    {
        var currentAccess = UserAccessService?.UserAccessLevel;
        var requiredAccess = RequiredAccess;

        IsLocked = currentAccess < requiredAccess && currentAccess != null;
    }

    /// <summary>
    /// Handling the tunnelling preview event stops the click before the wrapped content sees it.
    /// The bubbling MouseLeftButtonDown shares that handled state, so it is stopped too. The
    /// notification task is started without awaiting, through SafeFireAndForget with App.Logger.
    /// </summary>
    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (IsLocked && UserAccessService != null)
        {
            e.Handled = true;
            FlashBadge();
            UserAccessService.ShowUserAccessNotification(
                UserAccessService.UserAccessLevel,
                RequiredAccess,
                FeatureName
            ).SafeFireAndForget(App.Logger);
        }

        base.OnPreviewMouseLeftButtonDown(e);
    }

    /// <summary>
    /// Each flash installs a new ScaleTransform pivoting on the badge's top-right corner, replacing
    /// any earlier render transform. The same animation scales both axes from 1.0 to 1.1 over 100
    /// ms and back, 200 ms in all, ending at normal size.
    /// </summary>
    private void FlashBadge()
    {
        if (_badge == null) return;

        var scaleTransform = new ScaleTransform(1.0, 1.0);
        _badge.RenderTransform = scaleTransform;
        _badge.RenderTransformOrigin = new Point(1, 0);

        var scaleAnimation = new DoubleAnimation
        {
            From = 1.0,
            To = 1.1,
            Duration = TimeSpan.FromMilliseconds(100),
            AutoReverse = true,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };

        scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
        scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
    }
}
