/*
 * Chooses the DataTemplate for each configuration parameter view model from its runtime type.
 * Items that are not ConfigurationParameterViewModel, and unmatched parameter types, get
 * DefaultTemplate.
 */
using System.Windows;
using System.Windows.Controls;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using MapControl;
using Galsanex.ViewModel.Configuration;
using Galsanex.ViewModel.Configuration.Parameters;

namespace Galsanex.Wpf.Views.Configuration;

internal class ReceiverConfigurationDataTemplateSelector : DataTemplateSelector
{
    /// <summary>
    /// Any template property may be left null; SelectTemplate then uses the fallback named in that
    /// type's switch arm, and the result can still be null.
    /// </summary>
    public DataTemplate? DecimalTemplate { get; set; }

    public DataTemplate? DefaultTemplate { get; set; }

    public DataTemplate? NumericTemplate { get; set; }

    public DataTemplate? PickListTemplate { get; set; }

    public DataTemplate? CoordinateSystemTemplate { get; set; }

    public DataTemplate? StringTemplate { get; set; }

    public DataTemplate? CheckboxTemplate { get; set; }

    public DataTemplate? ButtonTemplate { get; set; }

    public DataTemplate? ComboBoxTemplate { get; set; }

    public DataTemplate? DisplayTextTemplate { get; set; }

    public DataTemplate? TerminalDisplayTemplate { get; set; }

    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
    {
        // Non-parameter items, null included, take this path.
        if (item is not ConfigurationParameterViewModel parameter)
        {
            return DefaultTemplate;
        }

        // Arms are tested top to bottom, and an item matching several patterns gets the first.
        // Coordinate-system pick lists fall back to PickListTemplate rather than DefaultTemplate.
        // Every other arm falls back to DefaultTemplate.
        return parameter switch
        {
            CoordinateSystemPickListViewModel => CoordinateSystemTemplate ?? PickListTemplate,
            PickListParameterViewModel => PickListTemplate ?? DefaultTemplate,
            NumericParameterViewModel => NumericTemplate ?? DefaultTemplate,
            DecimalParameterViewModel => DecimalTemplate ?? DefaultTemplate,
            ComboBoxParameterViewModel => ComboBoxTemplate ?? DefaultTemplate,
            StringParameterViewModel => StringTemplate ?? DefaultTemplate,
            CheckboxParameterViewModel => CheckboxTemplate ?? DefaultTemplate,
            ButtonParameterViewModel => ButtonTemplate ?? DefaultTemplate,
            DisplayTextParameterViewModel => DisplayTextTemplate ?? DefaultTemplate,
            TerminalDisplayParameterViewModel => TerminalDisplayTemplate ?? DefaultTemplate,
            _ => DefaultTemplate
        };
    }
}
