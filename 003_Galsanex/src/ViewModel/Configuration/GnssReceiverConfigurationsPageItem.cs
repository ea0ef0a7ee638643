/*
 * Opens a receiver settings page that lists only a fixed set of receiver configuration types, each
 * read from the receiver before display. LoadNestedConfigurations shows a progress message and
 * runs LoadConfigurationPage off the main thread under a 30 second timeout. Any failure becomes a
 * logged warning, an error toast and a null result. LoadConfigurationPage walks the receiver's
 * configuration group tree, keeps the allowed types, overrides the maximum rate on Spire update
 * rate settings, and wraps each one in a ReceiverConfigurationViewModel.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Ublox;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Configuration;


namespace Galsanex.ViewModel.Configuration;

public class GnssReceiverConfigurationsPageItem(IConfigurationsPageNavigator configurationsNavigator, IGnssReceiver receiver) : NestedConfigurationPageItem(configurationsNavigator)
{
    public override string Description { get; } = string.Format(
        StringResources.ReceiverConfig_ConfigureReceiverDescription,
        receiver.ReceiverName);

    public override string DisplayName => StringResources.Config_GnssReceiverSettings;

    protected override async Task<ConfigurationViewModel> LoadNestedConfigurations()
    {
        // The token source cancels itself after 30 seconds. It is disposed when the method
        // returns, after the finally block has hidden the progress message.
        using var tokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var progress = await ProgressMessage.ShowAsync(null, null, false, tokenSource);

        try
        {
            // A timeout surfaces as an OperationCanceledException from LoadConfigurationPage, and
            // the catch handles it like any other failure.
            return await ConfigurationsNavigator.Application.RunOffMainThread(() => LoadConfigurationPage(ConfigurationsNavigator, Receiver, tokenSource.Token));
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to load receiver configuration");
            await ToastNotification.ShowError(StringResources.ReceiverConfig_FailedToLoadError);
        }
        finally
        {
            await progress.Hide();
        }

        return null;
    }

    public IGnssReceiver Receiver => receiver;

    public static async Task<MultiConfigurationViewModel> LoadConfigurationPage(
        IConfigurationsPageNavigator configurationsNavigator,
        IGnssReceiver receiver,
        CancellationToken token)
    {
        var viewModels = new List<ReceiverConfigurationViewModel>();

        foreach (var config in GatherRelevantConfigurations(receiver.Configurations))
        {
            // Each setting is read from the receiver, as the Geode page does, so the page opens on
            // the receiver's current values.
            token.ThrowIfCancellationRequested();
            // Refresh is not given the token, so a timeout only takes effect before the next
            // configuration. Configurations are read one at a time, in tree order.
            await config.Refresh(receiver).ConfigureAwait(false);
            viewModels.Add(new(receiver, config, configurationsNavigator));
        }

        return new MultiConfigurationViewModel(viewModels, configurationsNavigator);
    }

    /// <summary>
    /// This method is lazy and recursive: nothing is gathered until LoadConfigurationPage
    /// enumerates it, which happens off the main thread. A group's own configurations come before
    /// its children's, depth first; for example, a root holding A with a child holding B yields A,
    /// then B. Results from children arrive already filtered and overridden, pass the filter again
    /// here, and have the same override set once more.
    /// </summary>
    private static IEnumerable<ReceiverConfiguration> GatherRelevantConfigurations(ConfigurationGroup configurationGroup)
    {
        IEnumerable<ReceiverConfiguration> configurations = [];

        configurations = [.. configurations, .. configurationGroup.Configurations];
        foreach (var child in configurationGroup.Children)
        {
            configurations = configurations.Concat(GatherRelevantConfigurations(child));
        }

        foreach (var configuration in configurations)
        {
            if (ShouldIncludeConfiguration(configuration))
            {
                ApplyConfigurationOverride(configuration);

                yield return configuration;
            }
        }
    }

    private static void ApplyConfigurationOverride(ReceiverConfiguration configuration)
    {
        if (configuration is SpireUpdateRateConfiguration spireUpdateRateConfig)
        {
            // Only Spire update rate settings are changed; every other type passes through
            // untouched.
            spireUpdateRateConfig.Parameter.MaximumRateOverride = ReceiverUpdateRates.Ten;
        }
    }

    /// <summary>
    /// Works as an allow-list by type. Because is also matches derived types, subclasses of these
    /// are kept, and every other configuration is left off the page.
    /// </summary>
    private static bool ShouldIncludeConfiguration(ReceiverConfiguration configuration)
    {
        return configuration is GARRINIX.Devices.Hemisphere.UpdateRateConfiguration ||
               configuration is GARRINIX.Devices.Ublox.UpdateRateConfiguration ||
               configuration is SpireUpdateRateConfiguration ||
               configuration is GARRINIX.Devices.Hemisphere.CorrectionConfiguration ||
               configuration is CorrectionSourceConfiguration ||
               configuration is ElevationMaskAngleConfiguration ||
               configuration is GARRINIX.Devices.Hemisphere.ResetReceiverConfiguration ||
               configuration is SpireResetConfiguration ||
               configuration is UbloxReceiverResetConfiguration ||
               configuration is SbasSettingsConfiguration ||
               configuration is GARRINIX.Devices.Hemisphere.SbasConfiguration ||
               configuration is GARRINIX.Devices.Ublox.SbasConfiguration;
    }
}
