using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

using Galsanex.ViewModel.Map.Measuring;

namespace Galsanex.Wpf.Views.MapViews;

public partial class MeasureChrome : UserControl
{
    public MeasureChrome()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    // The chrome is a per-map-view overlay (one MapView per map, several maps in
    // the app), so it can't be bound to a single singleton VM. It resolves the VM
    // off its own DataContext.
    MeasureSessionViewModel? _session;

    void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Any DataContext that is not a MeasureSessionViewModel leaves this null, so the info
        // button then does nothing.
        _session = e.NewValue as MeasureSessionViewModel;
    }

    void OnInfoOpen(object sender, RoutedEventArgs e)
    {
        if (_session is null) return;

        InfoCard.DataContext = MeasureToolHelp.For(_session.Tool);
        // The overlay must be visible before the fade, and the fade starts at 0, so the card never
        // flashes at full opacity.
        InfoOverlay.Visibility = Visibility.Visible;

        // Backdrop fade, then a short scale-in from 0.96 with a slight BackEase settle.
        InfoOverlay.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, 1, new Duration(System.TimeSpan.FromSeconds(0.15))));

        var scale = new ScaleTransform(0.96, 0.96);
        // Centre origin makes the card grow from its middle, not its top-left corner.
        InfoCard.RenderTransformOrigin = new Point(0.5, 0.5);
        InfoCard.RenderTransform = scale;
        var grow = new DoubleAnimation(0.96, 1, new Duration(System.TimeSpan.FromSeconds(0.18)))
        {
            EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 }
        };
        // One animation drives both axes so X and Y stay in step.
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
    }

    void OnInfoClose(object sender, RoutedEventArgs e) => CloseInfo();

    void OnInfoBackdropClick(object sender, MouseButtonEventArgs e) => CloseInfo();

    void CloseInfo()
    {
        var fade = new DoubleAnimation(1, 0, new Duration(System.TimeSpan.FromSeconds(0.12)));
        // Collapse only after the fade ends so the card stays visible while fading.
        fade.Completed += (_, _) => InfoOverlay.Visibility = Visibility.Collapsed;
        InfoOverlay.BeginAnimation(OpacityProperty, fade);
    }
}
