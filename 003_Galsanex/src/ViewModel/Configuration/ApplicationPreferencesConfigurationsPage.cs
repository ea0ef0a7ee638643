/*
 * Fills the application preferences page with three configuration entries, in display order units,
 * map view, then cloud sync, each given the page's navigator.
 */
using Galsanex.Model;
using DynamicData;

namespace Galsanex.ViewModel.Configuration;

public class ApplicationPreferencesConfigurationsPage : ConfigurationsPageViewModel
{
    public ApplicationPreferencesConfigurationsPage(IConfigurationsPageNavigator configurationsNavigator,
        IAppSettings appSettings) : base(configurationsNavigator)
    {
        ConfigurationsSource.Add(new UnitSettings(configurationsNavigator));
        ConfigurationsSource.Add(new MapPreferences(configurationsNavigator));
        ConfigurationsSource.Add(new AppSettings(configurationsNavigator));
    }
}
