using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.ViewModel.Configuration.Parameters;

namespace Galsanex.ViewModel.Configuration
{
    /// <summary>
    /// ViewModel for a Receiver Configuration Item
    /// </summary>
    public class ReceiverConfigurationViewModel : ConfigurationViewModel
    {
        public override string Description => Configuration.Description;

        public override string DisplayName => Configuration.DisplayName;

        public string? ReceiverName => Receiver?.ReceiverName;

        public IGnssReceiver Receiver { get; }

        public ReceiverConfiguration Configuration { get; }

        public ReceiverConfigurationViewModel(IGnssReceiver receiver, ReceiverConfiguration configuration, IConfigurationsPageNavigator configurationsNavigator): base(configurationsNavigator, null)
        {
            Receiver = receiver;
            Configuration = configuration;
            AddParameters([.. configuration.Parameters.Select(FromConfigurationParameter)]);
        }

        /// <summary>
        /// Commits any changed parameters
        /// </summary>
        public List<Exception> CommitChanges()
        {
            var exceptions = new List<Exception>();
            // Each failing parameter is collected instead of thrown, so one bad value doesn't stop
            // the rest from committing.
            foreach (var parameter in this.Parameters.Where(parameter => parameter.HasChanges))
            {
                try
                {
                    parameter.CommitChanges(true);
                }
                catch (Exception e)
                {
                    exceptions.Add(e);
                }
            }
            return exceptions;
        }

        /// <summary>
        /// Order matters: commit parameters, save to the receiver, always refresh from the
        /// receiver, and only then throw. Refreshing first keeps the UI showing the receiver's
        /// actual values even after a failed save.
        /// </summary>
        public override async Task SaveAsync()
        {
            // Detect if we came in with changes because we may have
            //  exceptions in benign operations like refresh that don't result
            //  in needing to throw
            bool hasChanges = HasChanges; 
            // With no pending changes nothing is saved or refreshed, and no exception is raised.
            if (hasChanges)
            {
                var exceptions = CommitChanges();
                try
                {
                    try // to save the configuration
                    {
                        await Configuration.Save(Receiver).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        exceptions.Add(e); // Don't throw yet as we want to refresh
                    }
                }
                finally
                {
                    Logger.LogDebug("Refreshing {Configuration} after save", DisplayName);
                    await Refresh(exceptions);
                }
                // if the refresh worked, throw if we had exceptions
                if (exceptions.Count > 0)
                {
                    // Carries commit, save and refresh errors together; refresh errors land in the
                    // same list.
                    throw new AggregateException(
                        "One or more configurations failed to save", exceptions);
                }
            }
        }

        /// <summary>
        /// Refreshes the internal config settings from the receiver
        /// </summary>
        /// <param name="errors">if not null, is used as the output container for errors encountered while refreshing.</param>
        public async Task Refresh(List<Exception>? errors = null)
        {
            try
            {
                await Configuration.Refresh(Receiver).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Without an errors list, receiver refresh failures are silently dropped, yet
                // parameters are still refreshed below from whatever the configuration now holds.
                errors?.Add(e);
            }
            foreach (var parameter in Parameters)
                parameter.Refresh();
        }
    }
}
