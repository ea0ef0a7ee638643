/*
 * Hosts a page of configuration items, keeps a UI-bound copy of them, and runs save, undo and
 * change checks across the items that are ConfigurationViewModel instances. Other item kinds are
 * shown and disposed but ignored by those operations.
 */
using System.Collections.ObjectModel;
using DynamicData;
using DynamicData.Binding;
using GARRINIX.Devices;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Model;

namespace Galsanex.ViewModel.Configuration;

public class ConfigurationsPageViewModel : ViewModelBase
{
    private readonly ReadOnlyObservableCollection<ConfigurationItem> _configurations;

    public ConfigurationsPageViewModel(IConfigurationsPageNavigator configurationsNavigator) : base(configurationsNavigator.Logger)
    {
        ConfigurationsNavigator = configurationsNavigator;

        ConfigurationsSource = new SourceList<ConfigurationItem>().DisposeWith(this);

        ConfigurationsSource
            .Connect()
            .ObserveOnUI(Application)
            .Bind(out _configurations)
            .Subscribe()
            .DisposeWith(this);
    }

    public ConfigurationsPageViewModel(IConfigurationsPageNavigator configurationsNavigator, params ConfigurationItem[] configurations) : this(configurationsNavigator)
    {
        // The items are added after the chained constructor has wired the binding, so they reach
        // Configurations as well.
        ConfigurationsSource.AddRange(configurations);
    }

    /// <inheritdoc cref="ViewModelBaseExtensions.Application"/>
    public IApplication Application => ConfigurationsNavigator.Application;

    /// <inheritdoc cref="IAppSettings"/>
    public IAppSettings AppSettings => ConfigurationsNavigator.AppSettings;

    public ReadOnlyObservableCollection<ConfigurationItem> Configurations => _configurations;

    public IConfigurationsPageNavigator ConfigurationsNavigator { get; }

    /// <summary>
    /// Computed on every read rather than observed, so the navigator must re-query it after an
    /// invalidation.
    /// </summary>
    public bool HasChanges => ConfigurationsSource.Items.OfType<ConfigurationViewModel>().Any(i => i.HasChanges);

    public SourceList<ConfigurationItem> ConfigurationsSource { get; }

    /// <summary>
    /// Async initialization of this view model.
    /// </summary>
    public virtual Task Initialize()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Configurations are saved one after another, and a failure does not stop the rest. For
    /// example, if the second of three throws, the first and third still save, and one
    /// AggregateException holding that error is thrown at the end.
    /// </summary>
    public virtual async Task SaveAsync()
    {
        var errors = new List<Exception>();
        foreach (var configuration in ConfigurationsSource.Items.OfType<ConfigurationViewModel>())
        {
            try
            {
                await configuration.SaveAsync();
            }
            catch (Exception e)
            {
                errors.Add(e);
            }
        }
        if (errors.Count > 0)
        {
            throw new AggregateException(errors);
        }
    }

    /// <summary>
    /// Unlike save, an exception here propagates at once and leaves later configurations
    /// un-reverted.
    /// </summary>
    public virtual async Task UndoAsync()
    {
        foreach (var configuration in ConfigurationsSource.Items.OfType<ConfigurationViewModel>())
        {
            await configuration.UndoAsync();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Every item is disposed, not just configuration view models.
            ConfigurationsSource.Items.ForEach(x => x.Dispose());
        }

        base.Dispose(disposing);
    }
}
