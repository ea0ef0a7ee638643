/*
 * One-way value converter that turns a selection state into an underline for text. A true bool, or
 * a string equal to the string parameter, gives an underline; any other value gives an empty
 * decoration collection.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Galsanex.Wpf.Views;

internal class UnderlineSelectedConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        switch (value)
        {
            case bool isSelected when isSelected:
                return CreateUnderline();
            case string text when parameter is string selectedText && text == selectedText:
                return CreateUnderline();
            default:
                // An empty collection rather than null, so a deselected header shows no underline.
                return new TextDecorationCollection();
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only source-to-target bindings are supported.
        throw new NotSupportedException();
    }

    private static TextDecorationCollection CreateUnderline()
    {
        return new TextDecorationCollection(new[]
        {
            new TextDecoration
            {
                // The line is offset by 2 from the standard underline position.
                PenOffset = 2,
                Location = TextDecorationLocation.Underline
            }
        });
    }
}
