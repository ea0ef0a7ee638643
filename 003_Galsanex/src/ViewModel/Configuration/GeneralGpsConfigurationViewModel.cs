/*
 * Builds the general GPS settings page from two parameters, antenna height and the location status
 * text choice, both seeded from AppSettings. Antenna height is stored in AppSettings in metres but
 * shown in the unit system AppSettings selects. It is therefore converted when the page is built,
 * again whenever the unit system changes, and back to metres on save. SaveAsync commits the edited
 * parameters, writes both values to AppSettings, saves, and refreshes every parameter.
 */
using DorneBex.Core.Units;
using GARRINIX.Devices.Configurations;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.Configuration.Parameters;

namespace Galsanex.ViewModel.Configuration;
using PickListItem = GARRINIX.Devices.Configurations.PickListItem;

public class GeneralGpsConfigurationViewModel : ConfigurationViewModel
{
    /// <summary>
    /// The Metric member is the unit of the stored setting. The same pair goes to both conversion
    /// helpers so that they agree.
    /// </summary>
    private readonly (Unit Metric, Unit Imperial) _lengthUnits = (Unit.Meter, Unit.Feet);

    public GeneralGpsConfigurationViewModel(IConfigurationsPageNavigator configurationsNavigator) : base(configurationsNavigator)
    {
        var locationHUDTextOptions = Enum.GetValues(typeof(LocationHUDText))
                .Cast<LocationHUDText>()
                .Select(f => new PickListItem<LocationHUDText>(f, f.ToDisplayName()))
                .ToList();

        // If the stored value matches no enum member, the first option is preselected so the pick
        // list is never left without a selection.
        PickListItem<LocationHUDText> locationHUDTextSelectedItem = locationHUDTextOptions.FirstOrDefault(o => o.Item == AppSettings.LocationHudText) ?? locationHUDTextOptions.First();

        LocationHUDText = (PickListParameterViewModel)FromConfigurationParameter(new PickListConfigurationParameter(locationHUDTextSelectedItem, locationHUDTextOptions)
        {
            DisplayName = StringResources.GpsConfig_LocationStatusTextTitle,
            Description = StringResources.GpsConfig_LocationStatusTextDescription,
        });


        AntennaHeight = FromConfigurationParameter(new DecimalConfigurationParameter(ConvertFromSettingValue(AppSettings.AntennaHeight, _lengthUnits),
            StringResources.AntennaHeight, StringResources.AntennaHeightDescription)
        {
            MetricUnits = _lengthUnits.Metric,
            ImperialUnits = _lengthUnits.Imperial,
        }) as DecimalParameterViewModel;

        AddParameter(AntennaHeight);
        AddParameter(LocationHUDText);

        // When the unit system changes, the displayed height is worked out again from the stored
        // metre value and committed, so the field does not keep a number in the old unit. For
        // example, a stored 2 m shows as 2, then as about 6.56 after switching to imperial.
        AppSettings.OnSettingChanged(s => s.UnitSystem, _ =>
        {
            AntennaHeight.Value = ConvertFromSettingValue(AppSettings.AntennaHeight, _lengthUnits);
            AntennaHeight.CommitChanges(true);
        }).DisposeWith(this);
    }

    public DecimalParameterViewModel AntennaHeight { get; }
    public PickListParameterViewModel LocationHUDText { get; }

    /// <summary>
    /// Converts a stored metric value to the display unit. When the metric system is selected, the
    /// source and target units are the same.
    /// </summary>
    private double ConvertFromSettingValue(double value, (Unit Metric, Unit Imperial) units)
    {
        return UnitConverter.ConvertValue(value,
                    units.Metric,
                    AppSettings.UnitSystem == UnitSystem.Metric ? units.Metric : units.Imperial);
    }
    /// <summary>
    /// Does the reverse of ConvertFromSettingValue: it takes a displayed value and returns metres
    /// for storage.
    /// </summary>
    private double ConvertToSettingValue(double value, (Unit Metric, Unit Imperial) units)
    {
        return UnitConverter.ConvertValue(value,
                    AppSettings.UnitSystem == UnitSystem.Metric ? units.Metric : units.Imperial,
                    units.Metric);
    }

    public override string Description => null;

    public override string DisplayName => StringResources.GeneralSettings;

    public override async Task SaveAsync()
    {
        if (!HasChanges)
        {
            return;
        }

        foreach (var parameter in Parameters.Where(parameter => parameter.HasChanges))
        {
            parameter.CommitChanges();
        }

        AppSettings.AntennaHeight = ConvertToSettingValue(AntennaHeight.DecimalParameter.Value, _lengthUnits);
        AppSettings.LocationHudText = (LocationHUDText)LocationHUDText.SelectedItem.Item;
        await AppSettings.Save();

        foreach (var parameter in Parameters)
        {
            parameter.Refresh();
        }
    }
}
