/*
 * Edits map view preferences through four checkboxes and one numeric value. The checkboxes cover
 * on-map buttons and shortcuts and are seeded from AppSettings.MapCustomizationOptions; the
 * numeric value is a geometry limit. Each one is registered with AddParameter as it is built.
 * SaveAsync copies the current values back into AppSettings, commits every registered parameter
 * and persists the settings.
 */
using GARRINIX.Devices.Configurations;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.Configuration.Parameters;

namespace Galsanex.ViewModel.Configuration;

public class MapPreferences : ConfigurationViewModel
{
    public MapPreferences(IConfigurationsPageNavigator configurationsNavigator) : base(configurationsNavigator)
    {
        ZoomButtonParameter = (CheckboxParameterViewModel)FromConfigurationParameter(
            new CheckboxConfigurationParameter(
                StringResources.MapPreferences_ShowZoomButtonsTitle,
                AppSettings.MapCustomizationOptions.ShowZoomButton));
        // Each parameter is registered right after it is created, so Parameters holds them in this
        // order.
        AddParameter(ZoomButtonParameter);

        RotateButtonParameter = (CheckboxParameterViewModel)FromConfigurationParameter(
            new CheckboxConfigurationParameter(
                StringResources.MapPreferences_ShowRotateButtonTitle,
                AppSettings.MapCustomizationOptions.ShowRotateButton));
        AddParameter(RotateButtonParameter);

        MultiSelectButtonParameter = (CheckboxParameterViewModel)FromConfigurationParameter(
            new CheckboxConfigurationParameter(
                StringResources.MapPreferences_ShowMultiSelectButtonTitle,
                AppSettings.MapCustomizationOptions.ShowMultiSelectButton));
        AddParameter(MultiSelectButtonParameter);
        
        ShortcutsParameter = (CheckboxParameterViewModel)FromConfigurationParameter(
            new CheckboxConfigurationParameter(
                StringResources.MapPreferences_ShowShortcutButtonsTitle,
                AppSettings.MapCustomizationOptions.ShowShortcuts));
        AddParameter(ShortcutsParameter);

        // A missing stored limit starts at 1,000. The editor allows 100 to 2,000 in steps of 100,
        // so for example 1,000 can move to 900 or 1,100.
        GeometryLimit =
            (NumericParameterViewModel)FromConfigurationParameter(new NumericConfigurationParameter(
                AppSettings.MapGeometryLimit ?? 1_000, StringResources.MapPreferences_GeometryLimitTitle,
                StringResources.MapPreferences_GeometryLimitDescription)
            {
                MinValue = 100,
                MaxValue = 2_000,
                IncrementAmount = 100
            });
        AddParameter(GeometryLimit);
    }

    public CheckboxParameterViewModel ZoomButtonParameter { get; }
    public CheckboxParameterViewModel RotateButtonParameter { get; }
    public CheckboxParameterViewModel MultiSelectButtonParameter { get; }
    public CheckboxParameterViewModel ShortcutsParameter { get; }
    public NumericParameterViewModel GeometryLimit { get; }

    /// <summary>
    /// Getter-only auto-property that is never assigned, so it is always null.
    /// </summary>
    public override string? Description { get; }

    public override string DisplayName => StringResources.Config_MapViewPreferences;

    public override Task SaveAsync()
    {
        // A new options object replaces the stored one. ShowShortcuts is set through the
        // initializer because the constructor takes only the three button flags.
        AppSettings.MapCustomizationOptions = new MapCustomizationOptions(ZoomButtonParameter.IsChecked,
            RotateButtonParameter.IsChecked, MultiSelectButtonParameter.IsChecked)
        {
            ShowShortcuts = ShortcutsParameter.IsChecked
        };

        AppSettings.MapGeometryLimit = GeometryLimit.Value;

        // Commits all registered parameters, including the geometry limit, after their values have
        // been copied into AppSettings.
        foreach (ConfigurationParameterViewModel param in Parameters)
        {
            param.CommitChanges(true);
        }

        return AppSettings.Save();
    }
}
