/*
 * Extends the string parameter view model for a combo box parameter. Items come from the
 * parameter, and validity comes from the parameter's own Validate. When the item list changes, it
 * raises notifications for items, validity and value. The handler is detached in Dispose.
 */
using System;
using System.Collections.Generic;
using GARRINIX.Devices.Configurations;

namespace Galsanex.ViewModel.Configuration.Parameters;

public class ComboBoxParameterViewModel : StringParameterViewModel
{
    private bool _textEntryAllowed;
    /// <summary>
    /// Hides the base Parameter with the typed combo box parameter, which is assigned in the
    /// constructor.
    /// </summary>
    public new ComboBoxConfigurationParameter Parameter { get; set; }
    public IList<string> SelectableItems => Parameter.SelectableItems;

    /// <summary>
    /// Validation applies only when IsValidatable is set; otherwise the value counts as valid.
    /// </summary>
    public override bool IsValid => !IsValidatable || Parameter.Validate(Value);

    public bool TextEntryAllowed
    {
        // True only when the flag is set and the parameter is editable.
        get => _textEntryAllowed && Parameter.IsEditable;
        set => _textEntryAllowed = value;
    }
    
    public ComboBoxParameterViewModel(ComboBoxConfigurationParameter parameter) : base(parameter)
    {
        Parameter = parameter;
        Parameter.SelectableItemsChanged += OnSelectableItemsChanged;
    }

    private void OnSelectableItemsChanged(object sender, EventArgs e)
    {
        OnPropertyChanged(nameof(SelectableItems));
        OnPropertyChanged(nameof(IsValid));
        OnPropertyChanged(nameof(Value));
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Unsubscribes whether or not disposing is true.
        Parameter.SelectableItemsChanged -= OnSelectableItemsChanged;
    }

    public new void ValidateAllProperties()
    {
        base.ValidateAllProperties();
    }
}
