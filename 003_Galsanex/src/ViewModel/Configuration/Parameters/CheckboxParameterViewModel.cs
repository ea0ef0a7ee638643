/*
 * Binds a checkbox parameter and tracks the edited value against the value it was loaded with.
 * Setting IsChecked updates HasChanges and adds an asterisk to the inline name while the two
 * differ. CommitChanges writes the value to the parameter, Refresh reloads both values from it,
 * and Undo restores the original. The separate label is hidden because the name is shown inline.
 */
using System;
using System.ComponentModel;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using GARRINIX.Devices.Configurations;
using CommunityToolkit.Mvvm.Input;

namespace Galsanex.ViewModel.Configuration.Parameters;

public class CheckboxParameterViewModel : ReceiverConfigurationParameterViewModel<CheckboxConfigurationParameter>
{
    private string _inlineDisplayName;
    private readonly string _originalInlineDisplayName;
    private bool _originalValue;
    private AsyncRelayCommand? _toggleCheckboxOnMouseDown;
    private bool _value;


    public CheckboxParameterViewModel(CheckboxConfigurationParameter parameter) : base(parameter)
    {
        // Runs before _originalInlineDisplayName is set, so the inline name the IsChecked setter
        // writes here is replaced on the next line.
        Refresh();
        InlineDisplayName = _originalInlineDisplayName = Parameter.DisplayName;
        HideLabel = true;
    }

    public override bool HasChanges => _value != _originalValue;

    public string InlineDisplayName
    {
        get => _inlineDisplayName;
        set
        {
            if (SetProperty(ref _inlineDisplayName, value))
            {
                OnPropertyChanged(nameof(InlineDisplayName));
            }
        }
    }

    [ReactiveProperty]
    public bool IsChecked
    {
        get => _value;
        set
        {
            if (SetProperty(ref _value, value))
            {
                OnPropertyChanged(nameof(HasChanges));
            }

            // Runs even when the value is unchanged. Example: with original false and name "Gps",
            // setting true gives "Gps*", and setting false again gives "Gps".
            InlineDisplayName = _originalInlineDisplayName + (HasChanges ? "*" : string.Empty);
        }
    }

    public bool IsInvalid => !IsValid;

    public override bool IsValid => true;

    public AsyncRelayCommand ToggleCheckboxOnMouseDown =>
        _toggleCheckboxOnMouseDown ??= new AsyncRelayCommand(ToggleCheckbox);

    public bool HasDescription => !string.IsNullOrEmpty(Description); 

    public override void CommitChanges(bool updateOriginal = true)
    {
        // With updateOriginal false the original is kept, so HasChanges stays true while the
        // committed value still differs from it.
        Parameter.IsChecked = IsChecked;
        if (updateOriginal)
        {
            _originalValue = Parameter.IsChecked;
        }

        OnPropertyChanged(nameof(HasChanges));
        OnPropertyChanged(nameof(IsValid));

        // Reads the value back from the parameter, which also recomputes the asterisk against the
        // possibly updated original.
        IsChecked = Parameter.IsChecked;
    }

    public override void Refresh()
    {
        // _originalValue is assigned before the setter runs, so the setter sees no change and no
        // asterisk is added.
        IsChecked = _originalValue = Parameter.IsChecked;
    }

    public override void Undo()
    {
        IsChecked = _originalValue;
        OnPropertyChanged(nameof(HasChanges));
    }
    
    private Task ToggleCheckbox()
    {
        IsChecked = !IsChecked;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Emits the current value immediately, then the new value after each IsChecked change
    /// notification.
    /// </summary>
    public IObservable<bool> IsCheckedObservable =>
        this.ObservePropertyChanged()
            .Where(x => x.PropertyName == nameof(IsChecked))
            .Select(_ => IsChecked)
            .StartWith(IsChecked);
}
