/*
 * Builds the parameter editing area of this view. When the bound configuration changes, the stack
 * layout is emptied and refilled with one label per category, each followed by a generated view
 * for every parameter in it. Factory methods also supply data templates: a tiny label bound to
 * Data, a placeholder label, and a horizontal row that pairs a selector-driven content view with
 * buttons generated from ButtonParts.
 */
using AsyncAwaitBestPractices;
using AsyncAwaitBestPractices.MVVM;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Configuration.Parameters;
using Galsanex.ViewModel.Filtering;
using GARRINIX.Devices.Configurations;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Galsanex.Views.Configuration.Parameters;
using Galsanex.Views.Controls;
using Galsanex.Views.Filtering;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Configuration
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ParametersConfigurationView : ContentView
    {

        /// <summary>
        /// Registers the bindable property under the name of ConfigurationParametersViewModel;
        /// every change of value runs OnConfigurationChanged, which rebuilds the parameter
        /// children.
        /// </summary>
        public static readonly BindableProperty ConfigurationProperty =
            BindableProperty.Create(nameof(ConfigurationParametersViewModel), typeof(ConfigurationParametersViewModel), typeof(FilterViewModel), propertyChanged: OnConfigurationChanged);

        public ParametersConfigurationView()
        {
            InitializeComponent();

        }

        public ConfigurationParametersViewModel ConfigurationParametersViewModel
        {
            get { return (ConfigurationParametersViewModel)GetValue(ConfigurationProperty); }
            set { SetValue(ConfigurationProperty, value); }
        }



        private static void OnConfigurationChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is ParametersConfigurationView view)
            {
                // Object equality here is reference equality, so assigning the same configuration
                // instance again skips the rebuild.
                if (oldValue == newValue)
                    return;

                // Cleared first so the rebuilt categories replace the previous ones instead of
                // being appended after them.
                view.ParametersStackLayout.Children.Clear();

                // bit of a hack but we want to present a template for each parameter
                var list = GARRINIX.Devices.Configurations.ParameterUtils.GetParametersByCategory((ConfigurationParametersViewModel)newValue);

                // Categories appear in the order the list returns them, and each category label is
                // added just before that category's parameter views.
                foreach(var parameterCategory in list)
                {
                    var text = new Label { Text = parameterCategory.Category };
                    view.ParametersStackLayout.Children.Add(text);

                    foreach (var parameter in parameterCategory.Parameters)
                    {
                        TemplateCatalog.CreateDataTemplateView(view.ParametersStackLayout, parameter);
                    }
                }        
            }
            
        }

        private static DataTemplate CreateConsoleTextTemplate()
        {
            return new DataTemplate(() =>
            {
                var label = new Label();
                label.SetBinding(Label.TextProperty, nameof(ConsoleTextBoxDataWrapper.Data));
                // Micro is the smallest named font size, keeping console text compact.
                label.FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label));
                return label;
            });
        }

        private static DataTemplate CreateNotImplementedTemplate()
        {
            return new DataTemplate(() => new Label { Text = "Not implemented" });
        }

        private DataTemplate CreateParameterTemplate()
        {
            return new DataTemplate(() =>
            {
                var layout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                // Binds the whole row's visibility to IsVisible, so a parameter whose flag is
                // false hides its content and its buttons together.
                layout.SetBinding(VisualElement.IsVisibleProperty, nameof(ConfigurationParameterViewModel.IsVisible));

                var templateView = new DataTemplateView
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness(0, 0, 0, 0),
                    ContentTemplate = (DataTemplate)FindResource("ReceiverConfigurationDataTemplateSelector"),
                    VerticalOptions = LayoutOptions.Start
                };
                // The "." path binds the content source to the row's own binding context, the
                // parameter view model itself.
                templateView.SetBinding(DataTemplateView.ContentSourceProperty, ".");
                layout.Children.Add(templateView);

                var buttonsLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.End
                };
                // BindableLayout creates one child per entry in ButtonParts, each built from the
                // button-part template set on the next line.
                buttonsLayout.SetBinding(BindableLayout.ItemsSourceProperty, nameof(ConfigurationParameterViewModel.ButtonParts));
                BindableLayout.SetItemTemplate(buttonsLayout, CreateButtonPartTemplate());
                layout.Children.Add(buttonsLayout);

                return layout;
            });
        }
    }
}
