/*
 * A configuration menu entry for coordinate systems that shows a short description of the saved
 * display system. It builds and loads SpatialReferenceConfigurationViewModel when opened. A
 * subscription to CoordinateSystemSettings rewrites the description on every change.
 */
using System.Threading.Tasks;
using Galsanex.ViewModel;
using GARRINIX.Devices.Configurations;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Model;
using Galsanex.Properties;

namespace Galsanex.ViewModel.Configuration;

public class SpatialReferencePageItem : NestedConfigurationPageItem
{
    private string _description;


    public SpatialReferencePageItem(IConfigurationsPageNavigator configurationsNavigator) : base(configurationsNavigator)
    {
        UpdateDescription(configurationsNavigator.AppSettings.CoordinateSystemSettings);
        // The subscription is disposed with this item, so the callback stops once the item goes
        // away.
        configurationsNavigator.AppSettings.OnSettingChanged(s => s.CoordinateSystemSettings, OnCoordinateSystemSettingsChanged).DisposeWith(this);
    }

    private void UpdateDescription(CoordinateSystemSettings settings)
    {
        var description = StringResources.SpatialRef_SelectCoordinateSystemForDisplay;
        // Null settings or any other type keep the default prompt, and so does Projected with an
        // empty name.
        switch (settings?.DisplayCoordinateSystem)
        {
            case CoordinateSystemType.LatitudeLongitude:
                description = CoordinateSystemPickListItem.Wgs84Geographic.DisplayName;
                break;
            case CoordinateSystemType.Mercator:
                description = CoordinateSystemPickListItem.WebMercator.DisplayName;
                break;
            case CoordinateSystemType.Projected:
                if (!string.IsNullOrEmpty(settings.DisplaySridName))
                    description = settings.DisplaySridName;
                break;
        }

        _description = description;
        // Raised by hand, because Description only returns the stored field.
        OnPropertyChanged(nameof(Description));
    }

    private void OnCoordinateSystemSettingsChanged(CoordinateSystemSettings obj)
    {
        UpdateDescription(obj);
    }

    public override string Description => _description;
    public override string DisplayName => StringResources.Config_CoordinateSystems;

    protected override async Task<ConfigurationViewModel> LoadNestedConfigurations()
    {
        var spatialConfigurations = new SpatialReferenceConfigurationViewModel(ConfigurationsNavigator);
        // Awaited so the recently used SRIDs are in the list before the page is returned.
        await spatialConfigurations.Load();
        return spatialConfigurations;
    }
}
