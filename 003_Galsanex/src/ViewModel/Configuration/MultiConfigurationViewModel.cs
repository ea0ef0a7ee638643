/*
 * Groups several configuration view models into one nested configuration and exposes them as a
 * list bound on the UI thread. It also derives one change flag for the group. The constructor
 * builds both DynamicData pipelines on a single source list before adding the children, so the
 * initial items flow through both. It then marks each child nested and hooks receiver reset
 * buttons so that they refresh every receiver configuration. Saving and undoing fan out to the
 * children that currently report changes.
 */
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;

using CommunityToolkit.Mvvm.Input;

using DynamicData;
using DynamicData.Aggregation;

using GARRINIX.Devices.Hemisphere;
using GARRINIX.Devices.Ublox;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

using Galsanex.ViewModel.Configuration.Parameters;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel.Configuration
{
    public class MultiConfigurationViewModel : ConfigurationViewModel
    {
        private readonly ReadOnlyObservableCollection<ConfigurationViewModel> _configurations;
        /// <summary>
        /// True while at least one child reports HasChanges. AutoRefresh re-runs the filter when a
        /// child's flag changes. For example, two changed children give a count of 2 and so true,
        /// and saving both drops the count to 0 and the flag to false.
        /// </summary>
        private readonly ReadOnlyObservableProperty<bool> _hasChanges;


        public MultiConfigurationViewModel(IEnumerable<ConfigurationViewModel> configurations, IConfigurationsPageNavigator configurationsNavigator, string? displayName = null, string? description = null, Func<Task>? popConfigurationCallback = null)
            : base(configurationsNavigator, popConfigurationCallback)
        {
            DisplayName = displayName;
            Description = description;

            // Setup item source and observable collection

            ConfigurationsSource = new SourceList<ConfigurationViewModel>().DisposeWith(this);

            ConfigurationsSource.Connect()
                .ObserveOnUI(Application)
                .Bind(out _configurations)
                .Subscribe()
                .DisposeWith(this);


            // Setup has changes property

            _hasChanges = ConfigurationsSource.Connect()
                .AutoRefresh(x => x.HasChanges)
                .Filter(x => x.HasChanges)
                .Count()
                .DistinctUntilChanged()
                .Select(c => c > 0)
                .AsReadOnlyObservableProperty(this, "HasChanges")
                .DisposeWith(this);

            // The children are added only after both pipelines have subscribed, so they reach the
            // bound list and the change count.
            ConfigurationsSource.AddRange(configurations);

            foreach (var configurationViewModel in ConfigurationsSource.Items)
            {
                configurationViewModel.IsNested = true;

                // if reset configuration add listener to cause all configurations refresh
                if (configurationViewModel is ReceiverConfigurationViewModel receiverConfigurationViewModel)
                {
                    // Only receiver configurations whose Configuration is one of the two reset
                    // types get the handler, wired to each of their button parameters.
                    if (receiverConfigurationViewModel.Configuration is UbloxReceiverResetConfiguration or GARRINIX.Devices.Hemisphere.ResetReceiverConfiguration)
                    {
                        var resetPara = receiverConfigurationViewModel.Parameters.OfType<ButtonParameterViewModel>();
                        foreach (var p in resetPara)
                        {
                            p.Clicked += OnReceiverReset;

                            // Detaches the handler when this view model is disposed.
                            Disposable.Create(() =>
                            {
                                p.Clicked -= OnReceiverReset;
                            })
                            .DisposeWith(this);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs inside the event args' HandleAsync and refreshes the receiver configurations one at
        /// a time, awaiting each before starting the next.
        /// </summary>
        private async void OnReceiverReset(object? sender, AsyncEventArgs e)
        {
            await e.HandleAsync(async () =>
            {
                Logger.LogInformation("Refreshing configurations after reset");
                foreach (var receiverConfigurationViewModel in ConfigurationsSource.Items.OfType<ReceiverConfigurationViewModel>())
                {
                    await receiverConfigurationViewModel.Refresh();
                }
            });
        }


        protected SourceList<ConfigurationViewModel> ConfigurationsSource { get; }
        public IReadOnlyList<ConfigurationViewModel> Configurations => _configurations;
        

        public override string Description { get; }
        public override string DisplayName { get; }
        public override bool HasChanges => _hasChanges.Value;


        /// <summary>
        /// Tries every changed child even if an earlier one throws. If any failed, all the failures
        /// are rethrown together as one AggregateException after the loop.
        /// </summary>
        public override async Task SaveAsync()
        {
            var errors = new List<Exception>();
            foreach (var changedConfiguration in Configurations.Where(c => c.HasChanges))
            {
                try
                {
                    await changedConfiguration.SaveAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    errors.Add(ex);
                }
            }

            if (errors.Count > 0)
                throw new AggregateException(errors);
        }
        
        /// <summary>
        /// Undoes each changed child, then runs the base undo. Unlike SaveAsync, the first child
        /// that throws stops the rest.
        /// </summary>
        public override async Task UndoAsync()
        {
            foreach (var changedConfiguration in Configurations.Where(c => c.HasChanges))
                await changedConfiguration.UndoAsync().ConfigureAwait(false);

            await base.UndoAsync().ConfigureAwait(false);
        }
    }
}
