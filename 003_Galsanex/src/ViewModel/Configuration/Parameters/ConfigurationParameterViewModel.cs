/*
 * Base for parameter view models. It holds the ConfigurationParameter, mirrors its editable and
 * visible state, and exposes its button parts. Derived classes supply the value tracking through
 * HasChanges, IsValid, CommitChanges, Refresh and Undo. Parameter events are subscribed in the
 * constructor and detached in Dispose only when disposing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using GARRINIX.Devices.Configurations;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel.Configuration.Parameters;

public abstract class ConfigurationParameterViewModel : ViewModelBase
{
    private bool _isEditable;
    private bool _isEnabled = true;
    private bool _isValidatable;
    private List<ButtonPartViewModel>? _buttonParts;

    public new void ValidateAllProperties()
    {
        base.ValidateAllProperties();
    }

    protected ConfigurationParameterViewModel(ConfigurationParameter parameter)
    {
        // A null parameter throws before any event subscription.
        Parameter = parameter ?? throw new ArgumentNullException(nameof(parameter));
        parameter.IsEditableChanged += WhenIsEditableChanges;
        parameter.IsVisibleChanged += WhenIsVisibleChanges;
        // Sets the local flag so the effective value follows the parameter's own IsEditable.
        IsEditable = true;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Handlers stay attached when called from a finalizer path with disposing false.
        if (!disposing) return;
        Parameter.IsEditableChanged -= WhenIsEditableChanges;
        Parameter.IsVisibleChanged -= WhenIsVisibleChanges;
    }

    public string Description => Parameter.Description;

    public virtual string DisplayName => Parameter.DisplayName;

    [ReactiveProperty]
    public bool IsEditable
    {
        // Both must hold. Example: local true and parameter false gives false.
        get => _isEditable && Parameter.IsEditable;
        set
        {
            // Compares against the local flag only, not the combined getter, so an unchanged flag
            // raises nothing.
            if (value == _isEditable) return;
            _isEditable = value;
            OnPropertyChanged(nameof(IsEditable));
        }
    }
    
    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetProperty(ref _isEnabled, value);
    }

    public bool IsValidatable
    {
        get => _isValidatable;
        set
        {
            SetProperty(ref _isValidatable, value);
            // Raised on every set, since derived IsValid, as in the combo box view model, depends
            // on IsValidatable.
            OnPropertyChanged(nameof(IsValid));
        }
    }

    public abstract bool HasChanges { get; }

    public abstract bool IsValid { get; }

    public List<ButtonPartViewModel> ButtonParts =>
        _buttonParts ??= Parameter.ButtonParts.Select(x => new ButtonPartViewModel(x)).ToList();

    public bool ShowButtons => Parameter.ButtonParts.Count > 0;
    public bool IsVisible => Parameter.IsVisible;
    public bool HideLabel { get; set; }
    public ConfigurationParameter Parameter { get; }

    /// <summary>
    /// Only raises a notification; the getter recomputes the combined value from the parameter.
    /// </summary>
    private void WhenIsEditableChanges(object? sender, EventArgs e)
        => OnPropertyChanged(nameof(IsEditable));

    private void WhenIsVisibleChanges(object? sender, EventArgs e)
        => OnPropertyChanged(nameof(IsVisible));

    /// <summary>
    /// Emits the current value immediately, then the new value after each IsEditable notification,
    /// including those caused by the parameter.
    /// </summary>
    public IObservable<bool> IsEditableObservable =>
        this.ObservePropertyChanged()
            .Where(x => x.PropertyName == nameof(IsEditable))
            .Select(_ => IsEditable)
            .StartWith(IsEditable);

    public abstract void CommitChanges(bool updateOriginal = true);

    public abstract void Refresh();

    public abstract void Undo();
}
