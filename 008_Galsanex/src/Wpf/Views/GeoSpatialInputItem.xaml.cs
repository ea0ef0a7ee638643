/*
 * Ties focus on the clear button to selection of a GeoSpatialTraitDataEditor reached through a
 * RecordValueEditor data context. Focusing the button runs SelectedCommand when the editor is not
 * yet selected. The editor's Selected event sends focus back to the button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Editors;

namespace Galsanex.Wpf.Views;

/// <summary>
/// Interaction logic for GeoSpatialInputItem.xaml
/// </summary>
public partial class GeoSpatialInputItem : UserControl
{
	/// <summary>
	/// Only assigned when the data context wraps a GeoSpatialTraitDataEditor; a different context
	/// clears it.
	/// </summary>
	private GeoSpatialTraitDataEditor _viewModel;

	public GeoSpatialInputItem()
	{
		InitializeComponent();
		DataContextChanged += OnDataContextChanged;
		ClearButton.GotFocus += OnButtonGotFocus;
	}

	private void OnButtonGotFocus(object sender, RoutedEventArgs e)
	{
		if (_viewModel != null && !_viewModel.IsSelected) _viewModel.SelectedCommand.Execute(null);
	}

	private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
	{
		// The old editor must be unhooked before the field is cleared, or its Selected event would
		// keep reaching this control.
		if (_viewModel != null) _viewModel.Selected -= OnViewModelSelected;
		_viewModel = null;

		if (e.NewValue is RecordValueEditor viewModel)
			if (viewModel.TraitData is GeoSpatialTraitDataEditor traitDataEditor)
			{
				_viewModel = traitDataEditor;
				_viewModel.Selected += OnViewModelSelected;
			}
	}

	private void OnViewModelSelected(object sender, EventArgs e)
	{
		// Invoke blocks the calling thread until the UI thread has moved focus, unlike the queued
		// call in the geo-point row.
		if (Dispatcher.CheckAccess())
			ClearButton.Focus();
		else
			Dispatcher.Invoke(() => ClearButton.Focus());
	}
}
