/*
 * Holds one configuration's parameter view models in a DynamicData source list, which feeds both a
 * bound collection for the UI thread and an aggregated HasChanges flag. Whenever that flag
 * changes, the navigator is told to recompute its own change state. Derived classes build their
 * parameters from ConfigurationParameter values through the factory switch and register them with
 * AddParameter or AddParameters. Undo and dispose both fan out to every parameter currently in the
 * source list.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Hemisphere;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Model;
using Galsanex.ViewModel.Configuration.Parameters;

namespace Galsanex.ViewModel.Configuration;

public abstract class ConfigurationViewModel : ConfigurationItem
{
    /// <summary>
    /// Becomes true when any parameter reports changes, and raises HasChanges through
    /// OnPropertyChanged when it flips.
    /// </summary>
    private readonly ReadOnlyObservableProperty<bool> _hasChanges;
    private readonly ReadOnlyObservableCollection<ConfigurationParameterViewModel> _parameters;
    /// <summary>
    /// The single mutable store of parameters; Parameters and ParametersSource are both read-only
    /// views over it.
    /// </summary>
    private readonly SourceList<ConfigurationParameterViewModel> _parametersSource;

    public abstract Task SaveAsync();

    protected ConfigurationViewModel(IConfigurationsPageNavigator configurationsNavigator,
        Func<Task>? popConfigurationCallback = null) : base(configurationsNavigator.Logger)
    {
        ConfigurationsNavigator = configurationsNavigator;
        // A no-op default means callers can always await the callback without a null check.
        PopConfigurationCallback = popConfigurationCallback ?? (() => Task.CompletedTask);

        _parametersSource = new SourceList<ConfigurationParameterViewModel>().DisposeWith(this);

        // The UI-facing collection is kept in sync on the UI scheduler, so the list may briefly
        // lag direct Add or Remove calls.
        _parametersSource
            .Connect()
            .ObserveOnUI(Application)
            .Bind(out _parameters)
            .Subscribe()
            .DisposeWith(this);

        // Any parameter's HasChanges event, including the initial value of each added parameter,
        // triggers a full rescan. For example, with three parameters where only the second has
        // changes, the scan yields true, and undoing that one yields false.
        _hasChanges = _parametersSource
            .Connect()
            .WhenPropertyChanged(p => p.HasChanges, notifyOnInitialValue: true)
            .Select(_ => _parametersSource.Items.Any(p => p.HasChanges))
            .AsReadOnlyObservableProperty(this, nameof(HasChanges))
            .DisposeWith(this);


        ParametersSource = _parametersSource.AsObservableList();
    }

    public IObservableList<ConfigurationParameterViewModel> ParametersSource { get; }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);

        // Forwarding lets the page-level state, which is computed only on demand, be refreshed
        // when this configuration's flag flips.
        if (e.PropertyName == nameof(HasChanges))
        {
            ConfigurationsNavigator.InvalidateHasChanges();
        }
    }

    public IConfigurationsPageNavigator ConfigurationsNavigator { get; }

    public Func<Task> PopConfigurationCallback { get; }

    /// <inheritdoc cref="ViewModelBaseExtensions.Application"/>
    public IApplication Application => ConfigurationsNavigator.Application;

    /// <inheritdoc cref="IAppSettings"/>
    public IAppSettings AppSettings => ConfigurationsNavigator.AppSettings;

    /// <summary>
    /// True if any of the configuration parameter view models have value changes
    /// </summary>
    public virtual bool HasChanges => _hasChanges.Value;

    public ReadOnlyObservableCollection<ConfigurationParameterViewModel> Parameters => _parameters;

    /// <summary>
    /// True if this configuration is a child of another.
    /// </summary>
    public bool IsNested { get; set; }

    /// <summary>
    /// Invoking this function to restore this configuration view model to it's original state.
    /// </summary>
    public virtual Task UndoAsync()
    {
        // Parameters are reverted one at a time, and each one's own HasChanges change feeds the
        // aggregate flag.
        foreach (var parameterViewModel in _parametersSource.Items)
        {
            parameterViewModel.Undo();
        }

        // The navigator is invalidated explicitly as well, not only through the property-change
        // path.
        ConfigurationsNavigator.InvalidateHasChanges();

        return Task.CompletedTask;
    }

    protected internal void AddParameter(ConfigurationParameterViewModel parameterViewModel)
    {
        _parametersSource.Add(parameterViewModel);
    }

    protected internal void RemoveParameter(ConfigurationParameterViewModel parameterViewModel)
    {
        _parametersSource.Remove(parameterViewModel);
    }

    protected void AddParameters(params ConfigurationParameterViewModel[] parameterViewModel)
    {
        _parametersSource.AddRange(parameterViewModel);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Parameters are disposed here because the source list is only tied to this object's
            // lifetime, not its items.
            _parametersSource.Items.ForEach(x => x.Dispose());
        }

        base.Dispose(disposing);
    }

    protected ConfigurationParameterViewModel FromConfigurationParameter(ConfigurationParameter parameter)
    {
        // Cases are tested top to bottom, so a parameter matching more than one type gets the
        // first matching view model. Any unlisted type throws.
        switch (parameter)
        {
            case ButtonConfigurationParameter buttonParameter:
                // The receiver host is resolved from the container each time a button parameter is
                // converted.
                var gnssReceiverHost = Application.Ioc.Get<IGnssReceiverHost>();
                return new ButtonParameterViewModel(buttonParameter, gnssReceiverHost);
            case CheckboxConfigurationParameter checkboxParameter:
                return new CheckboxParameterViewModel(checkboxParameter);
            case DecimalConfigurationParameter decimalParameter:
                return new DecimalParameterViewModel(decimalParameter, AppSettings);
            case NumericConfigurationParameter numericParameter:
                return new NumericParameterViewModel(numericParameter, AppSettings);
            case ComboBoxConfigurationParameter comboBoxParameter:
                return new ComboBoxParameterViewModel(comboBoxParameter);
            case PickListConfigurationParameter pickListParameter:
                return new PickListParameterViewModel(pickListParameter);
            case StringConfigurationParameter stringParameter:
                return new StringParameterViewModel(stringParameter);
            case DisplayTextConfigurationParameter displayTextParameter:
                return new DisplayTextParameterViewModel(displayTextParameter);
            case TerminalDisplayConfigurationParameter terminalDisplayParameter:
                return new TerminalDisplayParameterViewModel(terminalDisplayParameter);
            default:
                throw new ArgumentOutOfRangeException(nameof(parameter));
        }
    }
}
