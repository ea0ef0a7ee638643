/*
 * Draws one stepper step as a round badge followed by a label, with its visual tree built in code
 * instead of taken from a style. Five dependency properties feed a single Invalidate routine. It
 * finds the named template parts and rewrites their text, colors, weight and visibility.
 * Invalidate runs when the template is applied and whenever any of those properties changes.
 * Property changes that arrive before the template exists are therefore caught up later.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Galsanex.Wpf.Views.Georeferencing;

/// <summary>
/// Step pill in the stepper: a round badge with the step label (a check mark when done)
/// and a text label. State (done / current / todo) comes from <see cref="IsDone"/> and
/// <see cref="IsCurrent"/>. Colors: done #2f8f4a, current #ea7c2c, todo #e9ebee.
/// The template is built in code.
/// </summary>
public class StepPill : Control
{
    private static readonly Brush DoneBrush =
        new SolidColorBrush(Color.FromRgb(0x2F, 0x8F, 0x4A));

    private static readonly Brush CurrentBrush =
        new SolidColorBrush(Color.FromRgb(0xEA, 0x7C, 0x2C));

    private static readonly Brush TodoBrush =
        new SolidColorBrush(Color.FromRgb(0xE9, 0xEB, 0xEE));

    private static readonly Brush TodoTextBrush =
        new SolidColorBrush(Color.FromRgb(0x8A, 0x91, 0x9C));

    /// <summary>
    /// Any theme style keyed to StepPill would still be looked up. However, the Template assigned
    /// in the instance constructor is a local value, and local values take precedence over a style
    /// setter for Template.
    /// </summary>
    static StepPill()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(StepPill),
            new FrameworkPropertyMetadata(typeof(StepPill)));
    }

    public StepPill()
    {
        Template = CreateTemplate();
    }

    public static readonly DependencyProperty StepLabelProperty =
        DependencyProperty.Register(
            nameof(StepLabel),
            typeof(string),
            typeof(StepPill),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(
            nameof(Text),
            typeof(string),
            typeof(StepPill),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty IsCurrentProperty =
        DependencyProperty.Register(
            nameof(IsCurrent),
            typeof(bool),
            typeof(StepPill),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsDoneProperty =
        DependencyProperty.Register(
            nameof(IsDone),
            typeof(bool),
            typeof(StepPill),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsCompactProperty =
        DependencyProperty.Register(
            nameof(IsCompact),
            typeof(bool),
            typeof(StepPill),
            new PropertyMetadata(false));

    public string StepLabel
    {
        get => (string)GetValue(StepLabelProperty);
        set => SetValue(StepLabelProperty, value);
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public bool IsCurrent
    {
        get => (bool)GetValue(IsCurrentProperty);
        set => SetValue(IsCurrentProperty, value);
    }

    public bool IsDone
    {
        get => (bool)GetValue(IsDoneProperty);
        set => SetValue(IsDoneProperty, value);
    }

    public bool IsCompact
    {
        get => (bool)GetValue(IsCompactProperty);
        set => SetValue(IsCompactProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        Invalidate();
    }

    /// <summary>
    /// The property list must match what Invalidate reads. A new visual property left out of it
    /// would not repaint until the template is reapplied.
    /// </summary>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == IsCurrentProperty
            || e.Property == IsDoneProperty
            || e.Property == StepLabelProperty
            || e.Property == TextProperty
            || e.Property == IsCompactProperty)
        {
            Invalidate();
        }
    }

    private ControlTemplate CreateTemplate()
    {
        // The part names set below are the only link to Invalidate, which looks them up by string.
        // Renaming one makes Invalidate return early and leaves the pill unstyled.
        var template = new ControlTemplate(typeof(StepPill));

        // Root: horizontal StackPanel containing badge + label
        var root = new FrameworkElementFactory(typeof(StackPanel));
        root.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

        // Badge border
        var badge = new FrameworkElementFactory(typeof(Border))
        {
            Name = "PART_Badge"
        };
        badge.SetValue(FrameworkElement.WidthProperty, 22.0);
        badge.SetValue(FrameworkElement.HeightProperty, 22.0);
        // A radius of half the 22 width and height turns the border into a circle.
        badge.SetValue(Border.CornerRadiusProperty, new CornerRadius(11));

        var badgeText = new FrameworkElementFactory(typeof(TextBlock))
        {
            Name = "PART_BadgeText"
        };
        badgeText.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        badgeText.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        badgeText.SetValue(TextBlock.FontSizeProperty, 11.0);
        badgeText.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        badge.AppendChild(badgeText);

        // Label text
        var label = new FrameworkElementFactory(typeof(TextBlock))
        {
            Name = "PART_Label"
        };
        // The 6-unit left margin is the gap between badge and label. It disappears with the label
        // when IsCompact collapses it.
        label.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 0, 0));
        label.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        label.SetValue(TextBlock.FontSizeProperty, 12.0);

        root.AppendChild(badge);
        root.AppendChild(label);

        template.VisualTree = root;
        return template;
    }

    private void Invalidate()
    {
        // GetTemplateChild returns null before the template is applied, so early property changes
        // end here without effect.
        if (GetTemplateChild("PART_Badge") is not Border badge
            || GetTemplateChild("PART_BadgeText") is not TextBlock badgeText
            || GetTemplateChild("PART_Label") is not TextBlock labelText)
        {
            return;
        }

        // A done step shows a check mark in place of its step label. StepLabel is only visible
        // while the step is not done.
        badgeText.Text = IsDone ? "✓" : StepLabel;
        labelText.Text = Text;
        labelText.Visibility = IsCompact ? Visibility.Collapsed : Visibility.Visible;

        // Done is tested first, so it outranks current. With IsDone and IsCurrent both true, the
        // pill is green with a check mark and a grey, normal-weight label.
        if (IsDone)
        {
            badge.Background = DoneBrush;
            badgeText.Foreground = Brushes.White;
            labelText.Foreground = TodoTextBrush;
            labelText.FontWeight = FontWeights.Normal;
        }
        else if (IsCurrent)
        {
            badge.Background = CurrentBrush;
            badgeText.Foreground = Brushes.White;
            labelText.Foreground = Brushes.Black;
            labelText.FontWeight = FontWeights.SemiBold;
        }
        else
        {
            badge.Background = TodoBrush;
            badgeText.Foreground = TodoTextBrush;
            labelText.Foreground = TodoTextBrush;
            labelText.FontWeight = FontWeights.Normal;
        }
    }
}
