/*
 * A configuration menu entry for geoids that opens the geoid management screen as a message
 * instead of building a nested settings page.
 */
using System.Threading.Tasks;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Configuration;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc;
using GARRINIX.Devices.Configurations;
using Galsanex.Model;
using Galsanex.Properties;
using GARRINIX.Devices.Ublox;
using GARRINIX.Devices;
using System;

namespace Galsanex.ViewModel.Configuration;

public class GeoidConfigurationNestedPageItem(IConfigurationsPageNavigator configurationsNavigator) : NestedConfigurationPageItem(configurationsNavigator)
{
    public override string Description => StringResources.ManageGeoids_GeoidDescriptionText;
    public override string DisplayName => StringResources.ManageGeoids_SettingsDisplayName;

    /// <summary>
    /// Awaits Show on a new ManageGeoidsMessage, then returns null, so this entry produces no
    /// nested ConfigurationViewModel.
    /// </summary>
    protected override async Task<ConfigurationViewModel> LoadNestedConfigurations()
    {
        await new ManageGeoidsMessage().Show();
        return null;
    }
}
