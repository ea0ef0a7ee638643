/*
 * Once the page's binding context becomes a GnssConfigurationViewModel, selecting a location
 * source in the picker makes the provider with that label the view model's selected provider.
 */
using System.Linq;
using Rg.Plugins.Popup.Pages;
using Galsanex.ViewModel;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class GnssConfigurationPage: PopupPage
{
    public GnssConfigurationPage()
    {
        InitializeComponent();
        BindingContextChanged += (_, _) =>
        {
            if (BindingContext is GnssConfigurationViewModel vm)
            {
                // The view model is captured here because it is only known once the binding
                // context is set, not when the constructor runs.
                LocationSourcePickListSelector.SelectionChanged += (_, _) =>
                {
                    var provider = vm
                        .AvailableProviders
                        .FirstOrDefault(p => p.Label == LocationSourcePickListSelector.SelectedText);

                    // If no provider has a matching label, SelectedProvider keeps its previous
                    // value.
                    if (provider != null)
                    {
                        vm.SelectedProvider = provider;
                    }
                };
            }
        };
    }
}
