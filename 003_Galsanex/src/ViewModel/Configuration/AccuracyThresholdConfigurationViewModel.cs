/*
 * Builds a settings page with two parameters: an ON/OFF checkbox for enforcing location accuracy,
 * and a decimal threshold radius shown in meters or feet depending on the unit system. The setting
 * stores the radius in meters. It is converted to display units when the page is built and again
 * whenever the unit system changes, and converted back to meters on save. Each change to the
 * checkbox toggles whether the threshold can be edited. SaveAsync commits the changed parameters,
 * builds a LocationAccuracy and, if it is enabled but not enforceable, switches the checkbox off.
 * It then saves, refreshes every parameter and shows a warning toast.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.Core.Units;
using GARRINIX.Devices.Configurations;
using DorneBex.Gis.Units;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.Configuration.Parameters;
using static Galsanex.Properties.StringResources;
using CheckboxParameter = Galsanex.ViewModel.Configuration.Parameters.CheckboxParameterViewModel;

namespace Galsanex.ViewModel.Configuration;

/// <summary>
/// Configuration which sets a threshold for a minimum accuracy required (in meters) in order to save form data.
/// </summary>
public class AccuracyThresholdConfigurationViewModel : ConfigurationViewModel
{
  /// <summary>
  /// The two units the threshold can be shown in: meters under the metric system, feet otherwise.
  /// </summary>
  private readonly (Unit meter, Unit feet) _lengthUnits = (Unit.Meter, Unit.Feet);

  /// <inheritdoc />
  public AccuracyThresholdConfigurationViewModel(IConfigurationsPageNavigator configurationsNavigator,
                                                 Func<Task>? popConfigurationCallback = null)
    : base(configurationsNavigator, popConfigurationCallback)
  {
    // The starting value is the stored radius converted to display units, or 0 when no setting
    // exists. For example, a stored 10 meters shows as about 32.8 when feet are in use.
    LocationAccuracyThreshold = FromConfigurationParameter(
                                    new DecimalConfigurationParameter(
                                      value: ConvertFromSettingValue(AppSettings.LocationAccuracy?.RadiusInMeters ?? 0),
                                      displayName: StringResources.AccuracyThreshold,
                                      description: AccuracyThresholdDescription)
                                    {
                                      MetricUnits = _lengthUnits.meter,
                                      ImperialUnits = _lengthUnits.feet,
                                      MinValue = 0
                                    }) as DecimalParameterViewModel;

    // The checkbox starts from IsEnforceable, not IsEnabled. A stored setting that is enabled but
    // not enforceable therefore shows as OFF.
    LocationAccuracyEnabled = (CheckboxParameter)FromConfigurationParameter(
                                new CheckboxConfigurationParameter(
                                  displayName: StringResources.EnforceLocationAccuracy,
                                  isChecked: AppSettings.LocationAccuracy?.IsEnforceable ?? false,
                                  checkedName: "ON",
                                  uncheckedName: "OFF")
                                {
                                  Description = LocationAccuracyDescription
                                });

    LocationAccuracyEnabled.IsCheckedObservable.Subscribe(_ =>
    {
      UpdateEditability();
    }).DisposeWith(this);

    AddParameter(LocationAccuracyEnabled);
    AddParameter(LocationAccuracyThreshold);

    // A unit-system change reconverts from the saved meters value, so any unsaved threshold edit
    // is replaced. Committing with true makes the converted number the new baseline.
    AppSettings.OnSettingChanged(s => s.UnitSystem, _ =>
    {
      LocationAccuracyThreshold.Value = ConvertFromSettingValue(AppSettings.LocationAccuracy?.RadiusInMeters ?? 0);
      LocationAccuracyThreshold.CommitChanges(true);
    }).DisposeWith(this);
  }

  /// <inheritdoc />
  public override string? Description => null;

  /// <inheritdoc />
  public override string DisplayName => Config_LocationAccuracyWarnings;

  public override async Task SaveAsync()
  {
    // With no pending changes, nothing is written and no toast appears.
    if (!HasChanges)
      return;

    // save changes
    foreach (ConfigurationParameterViewModel parameter in Parameters.Where(parameter => parameter.HasChanges))
    {
      // Changed parameters are committed as their new originals before the setting is built from
      // them.
      parameter.CommitChanges(updateOriginal: true);
    }

    // create location accuracy
    var radiusInMeters = ConvertToSettingValue(LocationAccuracyThreshold.DecimalParameter.Value);
    // The radius goes back to meters before the record is built. For example, 5 entered in feet
    // becomes about 1.524 meters.
    var locationAccuracy = new LocationAccuracy(LocationAccuracyEnabled.IsChecked, radiusInMeters);

    // LocationAccuracy decides enforceability itself. This flags the case where enforcement was
    // requested but the radius fails that rule.
    bool wasDisabledForUnusableRadius = locationAccuracy.IsEnabled && !locationAccuracy.IsEnforceable;

    // if disabled for unusable radius, disable the checkbox as well.
    if (wasDisabledForUnusableRadius)
    {
      // The record is copied with IsEnabled off so the stored setting matches the checkbox, which
      // is unchecked and committed to stay OFF.
      locationAccuracy = locationAccuracy with { IsEnabled = false };
      LocationAccuracyEnabled.IsChecked = false;
      LocationAccuracyEnabled.CommitChanges(updateOriginal: true);
    }
        
    // update model and save
    AppSettings.LocationAccuracy = locationAccuracy;
    // Refresh runs only after the save has completed.
    await AppSettings.Save();

    // update parameters
    foreach (ConfigurationParameterViewModel param in Parameters)
    {
      param.Refresh();
    }

    if (wasDisabledForUnusableRadius)
    {
      // The warning embeds a fixed 0.01 distance, formatted for the current unit system.
      var formattedDisableRadius = new GeoDistance(0.01).ToString(AppSettings.UnitSystem)!;
      var message = string.Format(CultureInfo.CurrentCulture, LocationAccuracyDisabledBelowMinimumFormat, formattedDisableRadius);

      // The toast is shown on the UI thread.
      await Application.InvokeOnUIAsync(() =>
        ToastNotification.ShowWarning(message));
    }
  }

  public CheckboxParameter LocationAccuracyEnabled { get; }

  public DecimalParameterViewModel LocationAccuracyThreshold { get; }

  /// <summary>
  /// Under the metric system this is a meter-to-meter conversion; otherwise meters become feet.
  /// </summary>
  private double ConvertFromSettingValue(double value)
  {
    return UnitConverter.ConvertValue(value, fromUnit: Unit.Meter,
      toUnit: AppSettings.UnitSystem == UnitSystem.Metric ? _lengthUnits.meter : _lengthUnits.feet);
  }

  /// <summary>
  /// This is the inverse of ConvertFromSettingValue, so a value displayed and saved without edits
  /// round-trips to the same number of meters.
  /// </summary>
  private double ConvertToSettingValue(double value)
  {
    return UnitConverter.ConvertValue(value, toUnit: Unit.Meter,
      fromUnit: AppSettings.UnitSystem == UnitSystem.Metric ? _lengthUnits.meter : _lengthUnits.feet);
  }

  /// <summary>
  /// The threshold can be edited only while enforcement is checked.
  /// </summary>
  private void UpdateEditability()
  {
    LocationAccuracyThreshold.IsEditable = LocationAccuracyEnabled.IsChecked;
  }
}
