/*
 * Shows a single ON/OFF checkbox seeded from the stored KeepAppInForeground setting and writes it
 * back on save. SaveAsync returns early when nothing changed. Otherwise it copies the checked
 * state into the settings, commits the checkbox as its new original value and then persists the
 * settings.
 */
using System;
using System.Threading.Tasks;
using GARRINIX.Devices.Configurations;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.Configuration.Parameters;
using CheckboxParameter = Galsanex.ViewModel.Configuration.Parameters.CheckboxParameterViewModel;

namespace Galsanex.ViewModel.Configuration;

/// <summary>
/// Configuration for Android live tracking.
/// </summary>
public class AndroidForegroundModeConfigurationViewModel : ConfigurationViewModel
{
  /// <inheritdoc />
  public AndroidForegroundModeConfigurationViewModel(IConfigurationsPageNavigator configurationsNavigator,
                                                     Func<Task>? popConfigurationCallback = null)
    : base(configurationsNavigator, popConfigurationCallback)
  {
    KeepAppInForeground = (CheckboxParameter)FromConfigurationParameter(
      new CheckboxConfigurationParameter(
        displayName: StringResources.AndroidForeground_KeepGpsActiveTitle,
        isChecked: AppSettings.KeepAppInForeground,
        checkedName: "ON",
        uncheckedName: "OFF")
      {
        Description = StringResources.AndroidForeground_KeepGpsActiveDescription
      });

    AddParameter(KeepAppInForeground);
  }

  /// <inheritdoc />
  public override string? Description => null;

  /// <inheritdoc />
  public override string DisplayName => StringResources.Config_BackgroundLocationPermissions;

  public CheckboxParameter KeepAppInForeground { get; }

  public override async Task SaveAsync()
  {
    if (!HasChanges)
      return;

    // The setting is copied before the commit. Committing makes the current state the baseline, so
    // the page stops reporting changes.
    AppSettings.KeepAppInForeground = KeepAppInForeground.IsChecked;
    KeepAppInForeground.CommitChanges(updateOriginal: true);

    // The settings are persisted only after the in-memory value and the checkbox baseline agree.
    await AppSettings.Save();
  }
}
