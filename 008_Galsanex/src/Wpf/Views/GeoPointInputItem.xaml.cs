/*
 * Keeps keyboard focus and editor selection in step for a geo-point input row. When the data
 * context is a RecordValueEditor whose TraitData is a GeoPointTraitDataEditor, focusing either
 * button selects that editor, and the editor's Selected event moves focus to the recapture button.
 * Any other context turns off both directions.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Editors;

namespace Galsanex.Wpf.Views;

/// <summary>
/// Interaction logic for GeoPointInputItem.xaml
/// </summary>
public partial class GeoPointInputItem : UserControl
{
	/// <summary>
	/// Set only when the data context is a RecordValueEditor wrapping a GeoPointTraitDataEditor;
	/// otherwise null.
	/// </summary>
	private GeoPointTraitDataEditor _viewModel;

	public GeoPointInputItem()
	{
		InitializeComponent();
		DataContextChanged += OnDataContextChanged;
		RecaptureButton.GotFocus += OnButtonGotFocus;
		AverageButton.GotFocus += OnButtonGotFocus;
	}

	private void OnButtonGotFocus(object sender, RoutedEventArgs e)
	{
		if (_viewModel != null && !_viewModel.IsSelected) _viewModel.SelectedCommand.Execute(null);
	}

	private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
	{
		// Unhooking first stops an editor from an earlier context from still pulling focus into
		// this control.
		if (_viewModel != null) _viewModel.Selected -= OnViewModelSelected;
		_viewModel = null;

		if (e.NewValue is RecordValueEditor viewModel)
			if (viewModel.TraitData is GeoPointTraitDataEditor geoPointTraitDataEditor)
			{
				_viewModel = geoPointTraitDataEditor;
				_viewModel.Selected += OnViewModelSelected;
			}
	}

	private void OnViewModelSelected(object sender, EventArgs e)
	{
		// BeginInvoke queues the focus change and returns at once, so the thread raising Selected
		// is not held up.
		if (Dispatcher.CheckAccess())
			RecaptureButton.Focus();
		else
			Dispatcher.BeginInvoke(() => RecaptureButton.Focus());
	}
}
