using System.Threading.Tasks;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Core.Services;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Configuration;
using DorneBex.GnssDevice;
using DorneBex.Core;
using DorneBex.Gis.Devices.Configurations;
using Galsanex.EventTracking;
using Galsanex.Model;
using Galsanex.Properties;
using GalsanexEventType = Galsanex.EventTracking.EventType;
using DorneBex.Gis.Devices.Ublox;
using DorneBex.Gis.Devices;
using System;

namespace Galsanex.ViewModel.Configuration;

public class GeoidConfigurationNestedPageItem(IConfigurationsPageNavigator configurationsNavigator) : NestedConfigurationPageItem(configurationsNavigator)
{
    public override string Description => StringResources.ManageGeoids_GeoidDescriptionText;
    public override string DisplayName => StringResources.ManageGeoids_SettingsDisplayName;

    /// <summary>
    /// Shows the geoid management popover instead of a nested settings page; returning null means
    /// no nested page is opened.
    /// </summary>
    protected override async Task<ConfigurationViewModel> LoadNestedConfigurations()
    {
        await new ManageGeoidsMessage().Show();
        return null;
    }
}
