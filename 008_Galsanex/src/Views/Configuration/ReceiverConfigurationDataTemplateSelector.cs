/*
 * Chooses the data template for each configuration parameter row by the runtime type of its view
 * model. Each recognised parameter type maps to its own template property and falls back to
 * DefaultTemplate when that property is unset. Items that are not ConfigurationParameterViewModel,
 * and parameter types matching none of the checks, also get DefaultTemplate. The checks run in a
 * fixed order and the first match wins, so a view model deriving from an earlier-listed type takes
 * that type's template even if it also matches a later check.
 */
using Xamarin.Forms;
using Galsanex.ViewModel.Configuration.Parameters;

namespace Galsanex.Views.Configuration
{
    public class ReceiverConfigurationDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate DefaultTemplate { get; set; }
        public DataTemplate PickListTemplate { get; set; }
        public DataTemplate DecimalTemplate { get; set; }
        public DataTemplate NumericTemplate { get; set; }
        public DataTemplate StringTemplate { get; set; }
        public DataTemplate CheckboxTemplate { get; set; }
        public DataTemplate ButtonTemplate { get; set; }
        public DataTemplate ComboBoxTemplate { get; set; }
        public DataTemplate DisplayTextTemplate { get; set; }
        public DataTemplate TerminalDisplayTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // Non-parameter items, including null, get the default template directly.
            if (!(item is ConfigurationParameterViewModel cpvm))
            {
                return DefaultTemplate;
            }
            else if (cpvm is PickListParameterViewModel)
            {
                return PickListTemplate ?? DefaultTemplate;
            }
            else if (cpvm is NumericParameterViewModel)
            {
                return NumericTemplate ?? DefaultTemplate;
            }
            else if (cpvm is DecimalParameterViewModel)
            {
                return DecimalTemplate ?? DefaultTemplate;
            }
            else if (cpvm is ComboBoxParameterViewModel)
            {
                return ComboBoxTemplate ?? DefaultTemplate;
            }
            else if (cpvm is StringParameterViewModel)
            {
                return StringTemplate ?? DefaultTemplate;
            }
            else if (cpvm is CheckboxParameterViewModel)
            {
                return CheckboxTemplate ?? DefaultTemplate;
            }
            else if (cpvm is ButtonParameterViewModel)
            {
                return ButtonTemplate ?? DefaultTemplate;
            }
            else if (cpvm is DisplayTextParameterViewModel)
            {
                return DisplayTextTemplate ?? DefaultTemplate;
            }
            else if (cpvm is TerminalDisplayParameterViewModel)
            {
                return TerminalDisplayTemplate ?? DefaultTemplate;
            }

            // Reached by parameter view models of any other subtype.
            return DefaultTemplate;
        }
    }
}
