/*
 * Holds the parameter settings view plus two one-way XAML converters. When a combo box editor's
 * value changes, its ComboBoxParameterViewModel is revalidated. The converters build format
 * strings, one from a configured NumberFormat and one that appends a unit to a fixed number
 * pattern.
 */
using DevExpress.Xpf.Editors;
using System.Windows.Controls;
using Galsanex.ViewModel.Configuration.Parameters;

namespace Galsanex.Wpf.Views.Configuration;

/// <summary>
/// Interaction logic for ParametersConfigurationView.xaml
/// </summary>
public partial class ParametersConfigurationView : UserControl
{
    public ParametersConfigurationView()
    {
        InitializeComponent();
    }

    private void BaseEdit_OnEditValueChanged(object sender, EditValueChangedEventArgs e)
    {
        // Only combo box editors bound to a ComboBoxParameterViewModel trigger revalidation; other
        // editors sharing this handler are ignored.
        if (sender is ComboBoxEdit comboEdit && comboEdit.DataContext is ComboBoxParameterViewModel viewModel)
        {
            viewModel.ValidateAllProperties();
        }
    }
}

internal class NumericParameterMaskConverter : System.Windows.Data.IValueConverter
{
    public string NumberFormat { get; set; } = null!;

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Null or empty values are formatted with an empty string so the mask still renders, and
        // Trim drops spaces left around the empty slot.
        if (value == null || (value is string && string.IsNullOrEmpty((string?)value)))
        {
            // Use numeric mask when the value is undefined.
            return string.Format(NumberFormat, string.Empty).Trim();
        }

        return string.Format(NumberFormat, value).Trim();
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

internal class UnitFormatConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value == null || (value is string && string.IsNullOrEmpty((string?)value)))
        {
            // No unit.
            return "{0:0.0##}";
        }

        // Doubled braces emit literal braces: for value "m" the result is "{0:0.0##} m", which
        // shows 2.5 as "2.5 m" and 1.23456 as "1.235 m".
        return $"{{0:0.0##}} {value}";
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
