using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views.Behaviors;

/// <summary>
/// Provides attached properties for formatting text with icons.
/// </summary>
public static class FormattedTextBehavior
{
    ///<summary>
    /// Identifies the SmartDescriptionElements attached property.
    /// This field is used to register the SmartDescriptionElements attached property,
    /// which allows for displaying text with embedded icons in a TextBlock.
    ///</summary>
    public static readonly DependencyProperty SmartDescriptionElementsProperty =
        DependencyProperty.RegisterAttached(
            "SmartDescriptionElements",
            typeof(IEnumerable<IMenuItem>),
            typeof(FormattedTextBehavior),
            new PropertyMetadata(null, OnSmartDescriptionElementsChanged));

    /// <summary>
    /// Built once on first use and then shared by every icon run. It needs the icon font embedded
    /// under the app's Resources folder.
    /// </summary>
    private static FontFamily? _materialFontFamily;

    private static FontFamily MaterialFontFamily => _materialFontFamily ?? (_materialFontFamily = new FontFamily(new Uri("pack://application:,,,/"), "./Resources/#Material Design Icons"));

    /// <summary>
    /// Sets the value of the SmartDescriptionElements attached property.
    /// </summary>
    /// <param name="element">The element to which the property is attached.</param>
    /// <param name="value">The new value to set for the property.</param>
    public static void SetSmartDescriptionElements(DependencyObject element, IEnumerable<IMenuItem> value)
    {
        element.SetValue(SmartDescriptionElementsProperty, value);
    }

    /// <summary>
    /// Retrieves the SmartDescriptionElements attached property value from the specified DependencyObject.
    /// </summary>
    /// <param name="element">The element from which to retrieve the property value.</param>
    /// <returns>
    /// The menu items of the SmartDescriptionElements property
    /// or null if the property is not set on the specified element.
    /// </returns>
    public static IEnumerable<IMenuItem>? GetSmartDescriptionElements(DependencyObject element)
    {
        return (IEnumerable<IMenuItem>)element.GetValue(SmartDescriptionElementsProperty);
    }

    /// <summary>
    /// Only TextBlock targets are handled. Inlines are cleared first, so setting null empties the
    /// text.
    /// </summary>
    private static void OnSmartDescriptionElementsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock textBlock)
        {
            return;
        }

        textBlock.Inlines.Clear();

        if (e.NewValue is not IEnumerable<IMenuItem> items)
        {
            return;
        }

        // The list is read once per assignment, and later changes to the same collection are not
        // shown unless the property is set again. An icon with the text "Fix" gives: icon, space,
        // "Fix", space. An item with neither icon nor text still adds a single space.
        foreach (var item in items)
        {
            if (item.HasIcon)
            {
                textBlock.Inlines.Add(CreateRun(item, true));
            }

            if (item.HasIcon && !string.IsNullOrEmpty(item.Text))
            {
                textBlock.Inlines.Add(" ");
            }

            if (!string.IsNullOrEmpty(item.Text))
            {
                textBlock.Inlines.Add(CreateRun(item, false));
            }

            textBlock.Inlines.Add(" ");
        }
    }

    /// <summary>
    /// With isIcon true the run holds the icon glyph in the icon font, otherwise the item's text.
    /// Both kinds take the item's color.
    /// </summary>
    private static Run CreateRun(IMenuItem item, bool isIcon)
    {
        var run = new Run();
        if (isIcon)
        {
            run.Text = item.Icon.ToMaterialIconFont();
            run.FontFamily = MaterialFontFamily;
        }
        else
        {
            run.Text = item.Text;
        }

        // The color can be any string BrushConverter accepts, such as a name or #RRGGBB. Null or
        // empty keeps the inherited foreground.
        if (!string.IsNullOrEmpty(item.Color))
        {
            run.Foreground = new System.Windows.Media.BrushConverter().ConvertFrom(item.Color) as System.Windows.Media.SolidColorBrush;
        }

        return run;
    }
}
