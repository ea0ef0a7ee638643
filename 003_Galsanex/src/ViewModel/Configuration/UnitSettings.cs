/*
 * Edits measurement units through three linked pick lists: a unit system, plus distance and area
 * units whose choices depend on that system. The unit system list is built first because both
 * dependent builders read its selection. A PropertyChanged handler rebuilds the two dependent
 * lists whenever the system list changes, keeping the previous choice when it is still offered.
 * SaveAsync validates both dependent lists, writes the system and a new UnitPreference to
 * AppSettings, commits the three parameters and persists the settings. Dispose detaches the
 * handler.
 */
using System.ComponentModel;
using GARRINIX.Devices.Configurations;
using DorneBex.Gis.Units;
using Galsanex.Properties;
using Galsanex.ViewModel.Configuration.Parameters;
using UnitSystem = DorneBex.Core.Units.UnitSystem;

namespace Galsanex.ViewModel.Configuration;
using PickListItem = GARRINIX.Devices.Configurations.PickListItem;

public class UnitSettings : ConfigurationViewModel
{
    public UnitSettings(IConfigurationsPageNavigator navigator) : base(navigator)
    {
        // Must come first, because DetermineUnitDistanceDisplayOptions and
        // DeterminUnitAreaDisplayOptions read UnitSystemPickList.SelectedItem.
        UnitSystemPickList = BuildUnitSystemPickListParameter();
        // Any property change on the unit system list, not only a selection change, triggers a
        // rebuild of both dependent lists.
        UnitSystemPickList.PropertyChanged += OnUnitSystemPickListProperyChanged;

        DistancePreferencePickList = BuildDistancePickListParameter();
        AreaPreferencePickList = BuildAreaPreferencePickListParameter();
    }

    private void OnUnitSystemPickListProperyChanged(object? sender, PropertyChangedEventArgs e)
    {
        //Rebuilding picklist with UI bound items messes things up apparently, 
        //  so we need to preserve the current selection and act accordingly
        var previousDistanceSelection = DistancePreferencePickList.SelectedItem;
        DistancePreferencePickList.Parameter.SetAvailableItems(DetermineUnitDistanceDisplayOptions());
        // Keeps the earlier choice only if the rebuilt list contains it under the item's equality.
        // A choice missing from the new system's list is replaced by the first option of that
        // list, and First throws if the list is empty. The area list below follows the same steps.
        DistancePreferencePickList.SelectedItem = DistancePreferencePickList.AvailableItems.Contains(previousDistanceSelection)
            ? previousDistanceSelection
            : DistancePreferencePickList.AvailableItems.First();

        var previousAreaSelection = AreaPreferencePickList.SelectedItem;
        AreaPreferencePickList.Parameter.SetAvailableItems(DeterminUnitAreaDisplayOptions());
        AreaPreferencePickList.SelectedItem = AreaPreferencePickList.AvailableItems.Contains(previousAreaSelection)
            ? previousAreaSelection
            : AreaPreferencePickList.AvailableItems.First();
    }

    public override string Description => StringResources.UnitSettings_DescriptionText;
    public override string DisplayName => StringResources.Config_UnitPreferences;

    public PickListParameterViewModel UnitSystemPickList { get; }
    public PickListParameterViewModel DistancePreferencePickList { get; }
    public PickListParameterViewModel AreaPreferencePickList { get; }

    public override Task SaveAsync()
    {
        // Both lists are validated before anything is written, so a failure throws
        // ConfigurationWarningException and leaves AppSettings unchanged.
        DistancePreferencePickList.ValidateAllProperties();
        AreaPreferencePickList.ValidateAllProperties();

        if (!DistancePreferencePickList.IsValid)
        {
            throw new ConfigurationWarningException(StringResources.Preferences_InvalidDistanceUnitMessage, StringResources.Preferences_DistanceUnits);
        }

        if (!AreaPreferencePickList.IsValid)
        {
            throw new ConfigurationWarningException(StringResources.Preferences_InvalidAreaUnitMessage, StringResources.Preferences_AreaUnits);
        }

        // The null-forgiving selections rely on the checks above. The unit system is written and
        // committed before the unit preference.
        AppSettings.UnitSystem = (UnitSystem)UnitSystemPickList.SelectedItem!.Item;
        UnitSystemPickList.CommitChanges(true);

        AppSettings.UnitPreference = new UnitPreference(
            (UnitPreferenceDistance)DistancePreferencePickList.SelectedItem!.Item,
            (UnitPreferenceArea)AreaPreferencePickList.SelectedItem!.Item);
        DistancePreferencePickList.CommitChanges(true);
        AreaPreferencePickList.CommitChanges(true);

        return AppSettings.Save();
    }

    private PickListParameterViewModel BuildUnitSystemPickListParameter()
    {
        var pickListItems = Enum.GetValues(typeof(UnitSystem))
            .Cast<UnitSystem>()
            .Select(f =>
                new PickListItem<UnitSystem>(f, ToDisplay(f)))
            .ToList();

        // Falls back to the first UnitSystem value when the stored system matches none of the enum
        // values.
        var selectedPickListItem = pickListItems.FirstOrDefault(o => o.Item == AppSettings.UnitSystem) ??
                                   pickListItems.First();

        PickListParameterViewModel unitSystemParameterViewModel =
            (PickListParameterViewModel)FromConfigurationParameter(new PickListConfigurationParameter(
                selectedPickListItem, pickListItems)
            {
                DisplayName = StringResources.Preferences_UnitSystem
            });

        AddParameter(unitSystemParameterViewModel);

        return unitSystemParameterViewModel;
    }

    private PickListParameterViewModel BuildAreaPreferencePickListParameter()
    {
        var unitAreaPickListItems = DeterminUnitAreaDisplayOptions();

        // When AppSettings.UnitPreference is null, the ?. yields null, no item matches and the
        // first area option is chosen. The same happens when the stored area is not offered under
        // the current unit system.
        var selectedPickListItem =
            unitAreaPickListItems.FirstOrDefault(o =>
                o.Item is UnitPreferenceArea && (UnitPreferenceArea)o.Item == AppSettings.UnitPreference?.UnitPreferenceArea) ??
            unitAreaPickListItems.First();

        // The constructor builds distance before area, so Parameters ends up ordered system,
        // distance, area.
        PickListParameterViewModel free =
            (PickListParameterViewModel)FromConfigurationParameter(new PickListConfigurationParameter(
                selectedPickListItem, unitAreaPickListItems)
            {
                DisplayName = StringResources.Preferences_AreaUnits
            });

        AddParameter(free);

        return free;
    }

    private List<PickListItem> DeterminUnitAreaDisplayOptions()
    {
        var selectedUnitSystem = (UnitSystem)UnitSystemPickList.SelectedItem!.Item;

        // Options are the single members whose bits all lie within the combined Metric value,
        // leaving out that combined value itself. Every system other than Metric uses the Imperial
        // value instead.
        List<PickListItem> options = Enum.GetValues(typeof(UnitPreferenceArea))
            .Cast<UnitPreferenceArea>()
            .Where(x => selectedUnitSystem == UnitSystem.Metric
                ? !x.Equals(UnitPreferenceArea.Metric) && UnitPreferenceArea.Metric.HasFlag(x)
                : !x.Equals(UnitPreferenceArea.Imperial) && UnitPreferenceArea.Imperial.HasFlag(x))
            .Select(f => new PickListItem(f, ToDisplay(f)))
            .ToList();
        return options;
    }

    private PickListParameterViewModel BuildDistancePickListParameter()
    {
        var allUnitPrefDistList = DetermineUnitDistanceDisplayOptions();

        // Matches the stored distance preference the same way the area builder does, falling back
        // to the first option when none matches.
        var selectedPickListItem = allUnitPrefDistList.FirstOrDefault(o =>
                                       o.Item is UnitPreferenceDistance && (UnitPreferenceDistance)o.Item ==
                                       AppSettings.UnitPreference?.UnitPreferenceDistance) ??
                                   allUnitPrefDistList.First();

        var unitDistanceParameterViewModelParam = (PickListParameterViewModel)FromConfigurationParameter(
            new PickListConfigurationParameter(selectedPickListItem, allUnitPrefDistList)
            {
                DisplayName = StringResources.Preferences_DistanceUnits
            });

        AddParameter(unitDistanceParameterViewModelParam);

        return unitDistanceParameterViewModelParam;
    }

    private List<PickListItem> DetermineUnitDistanceDisplayOptions()
    {
        var selectedUnitSystem = (UnitSystem)UnitSystemPickList.SelectedItem!.Item;

        // Uses the same flag-containment rule as the area options, applied to
        // UnitPreferenceDistance.
        List<PickListItem> options = Enum.GetValues(typeof(UnitPreferenceDistance))
            .Cast<UnitPreferenceDistance>()
            .Where(x => selectedUnitSystem == UnitSystem.Metric
                ? !x.Equals(UnitPreferenceDistance.Metric) && UnitPreferenceDistance.Metric.HasFlag(x)
                : !x.Equals(UnitPreferenceDistance.Imperial) && UnitPreferenceDistance.Imperial.HasFlag(x))
            .Select(f => new PickListItem(f, ToDisplay(f)))
            .ToList();
        return options;
    }

    /// <summary>
    /// Throws ArgumentOutOfRangeException for any value other than Imperial and Metric, so
    /// BuildUnitSystemPickListParameter fails if UnitSystem has further members.
    /// </summary>
    private string ToDisplay(UnitSystem option)
    {
        return option switch
        {
            UnitSystem.Imperial => StringResources.Units_Imperial,
            UnitSystem.Metric => StringResources.Units_Metric,
            _ => throw new ArgumentOutOfRangeException(nameof(UnitSystem), option, null)
        };
    }

    private static string ToDisplay(UnitPreferenceDistance option)
    {
        return option switch
        {
            UnitPreferenceDistance.Dynamic => StringResources.Units_Dynamic,
            UnitPreferenceDistance.Feet => StringResources.Units_Feet,
            UnitPreferenceDistance.Yard => StringResources.Units_Yard,
            UnitPreferenceDistance.Mile => StringResources.Units_Mile,
            UnitPreferenceDistance.Meter => StringResources.Units_Meter,
            UnitPreferenceDistance.Kilometer => StringResources.Units_Kilometer,
            _ => throw new ArgumentOutOfRangeException(nameof(option), option, null)
        };
    }

    /// <summary>
    /// Each area option produced by DeterminUnitAreaDisplayOptions needs a case here, or building
    /// the list throws ArgumentOutOfRangeException. The distance overload above works the same way.
    /// </summary>
    private static string ToDisplay(UnitPreferenceArea option)
    {
        return option switch
        {
            UnitPreferenceArea.Dynamic => StringResources.Units_Dynamic,
            UnitPreferenceArea.SquareFeet => StringResources.Units_SquareFeet,
            UnitPreferenceArea.SquareYards => StringResources.Units_SquareYards,
            UnitPreferenceArea.Acres => StringResources.Units_Acres,
            UnitPreferenceArea.SquareMiles => StringResources.Units_SquareMiles,
            UnitPreferenceArea.SquareMeter => StringResources.Units_SquareMeter,
            UnitPreferenceArea.Hectare => StringResources.Units_Hectare,
            UnitPreferenceArea.SquareKilometer => StringResources.Units_SquareKilometers,
            _ => throw new ArgumentOutOfRangeException(nameof(option), option, null)
        };
    }

    protected override void Dispose(bool disposing)
    {
        // Detaches the handler subscribed in the constructor before base disposal runs.
        UnitSystemPickList.PropertyChanged -= OnUnitSystemPickListProperyChanged;

        base.Dispose(disposing);
    }
}
