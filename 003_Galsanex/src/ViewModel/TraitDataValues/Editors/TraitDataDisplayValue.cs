/*
 * Exposes one display string of a trait data editor to the view and relays focus requests.
 * DisplayValue reads and writes through to the editor, and the editor's DisplayValue notifications
 * are re-raised here. PendingFocusRequest marks a focus request raised while no handler was
 * attached, and it is cleared when the editor reports focus.
 */
using System.ComponentModel;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

public class TraitDataDisplayValue : ViewModelBase
{
	public TraitDataDisplayValue(TraitDataEditor traitDataEditor)
	{
		TraitData = traitDataEditor;

		TraitData.PropertyChanged += OnPropertyChanged;
	}

	public TraitDataEditor TraitData { get; }

	public string DisplayValue
	{
		get => TraitData.DisplayValue;
		set
		{
			if (DisplayValue != value)
			{
				TraitData.DisplayValue = value;
			}
		}
	}

	public bool PendingFocusRequest { get; set; }

	void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName.Equals(nameof(DisplayValue)))
		{
			base.OnPropertyChanged(nameof(DisplayValue));
		}
		else if (e.PropertyName.Equals(nameof(TraitData.IsFocused))
			&& TraitData.IsFocused)
		{
			PendingFocusRequest = false;
		}
	}

	// Need to use this method to request focus so NavigationFrame can detect the focus change
	public event EventHandler FocusRequested;
	public virtual void RaiseFocusRequest()
	{
		if (FocusRequested is null)
		{
			PendingFocusRequest = true;
		}

		FocusRequested?.Invoke(this, EventArgs.Empty);
	}
}
