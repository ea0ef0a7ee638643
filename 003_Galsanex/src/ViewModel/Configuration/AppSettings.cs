/*
 * Presents the cloud sync behavior setting as a single pick list. The constructor builds the list
 * from CloudSyncBehavior values and adds it as a parameter, and the SelectedItemChanged handler
 * keeps the list's description in step with the selection. SaveAsync writes the chosen value back
 * to AppSettings.SyncBehavior and persists the settings, or logs a warning instead when nothing is
 * selected.
 */
using System.ComponentModel;
using GARRINIX.Devices.Configurations;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.Configuration.Parameters;

namespace Galsanex.ViewModel.Configuration;
using PickListItem = GARRINIX.Devices.Configurations.PickListItem;

public class AppSettings : ConfigurationViewModel
{
    public AppSettings(IConfigurationsPageNavigator configurationsNavigator,
        Func<Task>? popConfigurationCallback = null) : base(configurationsNavigator, popConfigurationCallback)
    {
        // SyncBehaviorParameter must be assigned before InvalidateState runs below, because that
        // method reads it.
        SyncBehaviorParameter = BuildSyncBehaviorPickListParameter();
        SyncBehaviorParameter.SelectedItemChanged += OnSyncBehaviorChanged;

        // Runs once here so the first description already includes the text of the stored
        // selection.
        InvalidateState();
    }

    public PickListParameterViewModel SyncBehaviorParameter { get; }

    public override string? Description => null;
    public override string DisplayName => StringResources.Config_CloudSync;

    private void OnSyncBehaviorChanged(object? sender, EventArgs e)
    {
        InvalidateState();
    }

    private void InvalidateState()
    {
        // Joins the general sync text with the selected option's text on a new line. With no
        // selection the null part appends nothing, and Trim drops the dangling newline.
        SyncBehaviorParameter.Parameter.Description =
            (StringResources.CloudSyncBehaviorDescription + Environment.NewLine +
             SyncBehaviorParameter.SelectedItem?.Description)
            .Trim();
        // Raises the change under the name Description so that bound views reread the text set on
        // the underlying parameter.
        SyncBehaviorParameter.RaisePropertyChanged(nameof(SyncBehaviorParameter.Description));
    }

    private PickListParameterViewModel BuildSyncBehaviorPickListParameter()
    {
        // None (not yet chosen) and LegacyOnDemand are never offered, so a stored None or
        // LegacyOnDemand value matches no item and the selection starts out null.
        var pickListItems = Enum.GetValues<CloudSyncBehavior>()
            .Where(o => o != CloudSyncBehavior.None && o != CloudSyncBehavior.LegacyOnDemand)
            .Select(f =>
                new PickListItem<CloudSyncBehavior>(f, ToDisplay(f))
                {
                    Description = ToDescription(f)
                })
            .ToList();

        // Can be null when the stored behavior is None, LegacyOnDemand or otherwise not in the list;
        // SaveAsync handles a null selection.
        var selectedPickListItem = pickListItems.FirstOrDefault(o => o.Item == AppSettings.SyncBehavior);

        // The cast assumes FromConfigurationParameter returns a PickListParameterViewModel when
        // given a PickListConfigurationParameter.
        PickListParameterViewModel syncParameterViewModel =
            (PickListParameterViewModel)FromConfigurationParameter(new PickListConfigurationParameter(
                selectedPickListItem!, pickListItems)
            {
                DisplayName = StringResources.AppSettings_CloudSyncTitle,
                Description = StringResources.CloudSyncBehaviorDescription
            });

        AddParameter(syncParameterViewModel);

        return syncParameterViewModel;
    }

    public override Task SaveAsync()
    {
        // Only a non-null selection is written back. Otherwise the stored behavior stays as it was
        // and a warning is logged, but the settings are still saved.
        if (SyncBehaviorParameter.SelectedItem?.Item is not null)
        {
            AppSettings.SyncBehavior = (CloudSyncBehavior)SyncBehaviorParameter.SelectedItem.Item;
            SyncBehaviorParameter.CommitChanges(true);
        }
        else
        {
            Logger.LogWarning("Cloud sync behavior has not yet been configured");
        }

        return AppSettings.Save();
    }

    /// <summary>
    /// Handles only the three offered options, and any other value throws
    /// ArgumentOutOfRangeException. So the filter in BuildSyncBehaviorPickListParameter must leave
    /// out every other member. ToDisplay below follows the same rule.
    /// </summary>
    private static string ToDescription(CloudSyncBehavior option)
    {
        return option switch
        {
            CloudSyncBehavior.Manual => StringResources.AppSettings_ManualSyncDescription,
            CloudSyncBehavior.ActiveProject => StringResources.AppSettings_ActiveProjectSyncDescription,
            CloudSyncBehavior.BackgroundService => StringResources.AppSettings_BackgroundSyncDescription,
            _ => throw new ArgumentOutOfRangeException(nameof(option), option, null)
        };
    }

    private static string ToDisplay(CloudSyncBehavior option)
    {
        return option switch
        {
            CloudSyncBehavior.Manual => StringResources.AppSettings_ManualOption,
            CloudSyncBehavior.ActiveProject => StringResources.AppSettings_ActiveProjectOption,
            CloudSyncBehavior.BackgroundService => StringResources.AppSettings_BackgroundSyncOption,
            _ => throw new ArgumentOutOfRangeException(nameof(option), option, null)
        };
    }
}
