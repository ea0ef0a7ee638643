/*
 * Holds one checkbox setting, whether external location services are forced, read from AppSettings
 * when the page is built. SaveAsync does nothing when there are no changes. Otherwise it commits
 * the changed parameters, copies the checkbox state into AppSettings, saves, and refreshes every
 * parameter.
 */
using System.Linq;
using System.Threading.Tasks;
using Galsanex.ViewModel.Configuration.Parameters;
using GARRINIX.Devices.Configurations;
using Galsanex.Properties;

namespace Galsanex.ViewModel.Configuration;

public class LocationServicesConfigurationViewModel : ConfigurationViewModel
{
    public LocationServicesConfigurationViewModel(IConfigurationsPageNavigator configurationsNavigator) : base(configurationsNavigator)
    {
        // The cast throws if FromConfigurationParameter returns a different view model type.
        ForceExternalLocationServices = (CheckboxParameterViewModel)FromConfigurationParameter(new CheckboxConfigurationParameter(StringResources.EnforceExternalLocationsSettingCaption, AppSettings.ForceExternalLocationServices, "ON", "OFF")
        {
            Description = StringResources.EnforceExternalLocationsSettingDescription,
        });

        AddParameter(ForceExternalLocationServices);
    }

    public override string Description => null;

    public override string DisplayName => StringResources.LocationServicesSettings;
    public CheckboxParameterViewModel ForceExternalLocationServices { get; }

    public override async Task SaveAsync()
    {
        if (!HasChanges)
        {
            return;
        }

        // Parameters are committed before IsChecked is read into AppSettings, the same order used
        // on the GPS settings page.
        foreach (var parameter in Parameters.Where(parameter => parameter.HasChanges))
        {
            parameter.CommitChanges();
        }

        AppSettings.ForceExternalLocationServices = ForceExternalLocationServices.IsChecked;

        await AppSettings.Save();

        foreach (var parameter in Parameters)
        {
            parameter.Refresh();
        }
    }
}
