using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Galsanex.Wpf.Views;

/// <summary>
/// A dimmed overlay that shows its content centred, on a white card, above the view beneath it.
/// The owner hides it by collapsing it. The template is built in code.
/// </summary>
public class LightboxView : ContentControl
{
    public LightboxView()
    {
        Background = new SolidColorBrush(Color.FromArgb(0x80, 0x00, 0x00, 0x00));
        HorizontalContentAlignment = HorizontalAlignment.Center;
        VerticalContentAlignment = VerticalAlignment.Center;

        var backdrop = new FrameworkElementFactory(typeof(Border));
        backdrop.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        var card = new FrameworkElementFactory(typeof(Border));
        card.SetValue(Border.BackgroundProperty, Brushes.White);
        card.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        card.SetValue(HorizontalAlignmentProperty, new TemplateBindingExtension(HorizontalContentAlignmentProperty));
        card.SetValue(VerticalAlignmentProperty, new TemplateBindingExtension(VerticalContentAlignmentProperty));
        card.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        backdrop.AppendChild(card);
        Template = new ControlTemplate(typeof(LightboxView)) { VisualTree = backdrop };
    }
}
