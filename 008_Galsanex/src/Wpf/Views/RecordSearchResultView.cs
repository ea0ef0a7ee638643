/*
 * Shows a header row for the bound record, rebuilding a grid of cells each time the DataContext
 * changes or the view model reports a new RowData. Both triggers lead to InvalidateGrid, which
 * clears the grid and then either collapses the data column or sizes it and fills in one cell per
 * header. If the row is not loaded yet, it is loaded on a worker thread first. _redrawVersion lets
 * a redraw that is still waiting give up once a newer one has started.
 */
using Microsoft.Extensions.Logging;

using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views;

public partial class RecordSearchResultView : System.Windows.Controls.UserControl
{
	private Model.RecordViewModel _viewModel;
	/// <summary>
	/// Raised by each InvalidateGrid call. A call that resumes after its await compares its own
	/// copy with this value to learn whether it has been superseded.
	/// </summary>
	private int _redrawVersion;

	public RecordSearchResultView()
	{
		DataContextChanged += OnDataContextChanged;
		InitializeComponent();
	}

	private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
	{
		// Detach from the previous view model first, so that a replaced DataContext no longer
		// triggers redraws.
		if (_viewModel != null)
		{
			_viewModel.PropertyChanged -= OnViewModelPropertyChanged;
			_viewModel = null;
		}

		if (DataContext is Model.RecordViewModel vm)
		{
			vm.PropertyChanged += OnViewModelPropertyChanged;
			_viewModel = vm;
		}

		InvalidateGrid();
	}

	private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if ("RowData".Equals(e.PropertyName))
		{
			// The redraw is posted through BeginInvokeOnUI rather than run inline from the
			// property notification.
			System.Mvvm.Current.BeginInvokeOnUI(() => {
				InvalidateGrid();
			});
		}
	}

	private async void InvalidateGrid()
	{
		// Example: call A takes version 1 and awaits the row load, then RowData changes and call B
		// takes version 2 and clears the grid. When A resumes, 1 != 2, so it returns without
		// adding stale cells.
		int version = ++_redrawVersion;
		RowDataGrid.Children.Clear();
		RowDataGrid.ColumnDefinitions.Clear();
		RowDataGrid.RowDefinitions.Clear();

		if (_viewModel?.RowData == null)
		{
			// Collapse the data column entirely when there's no row data.
			MainGrid.ColumnDefinitions[1].Width = new System.Windows.GridLength(0);
			// Lifts any cap on the first column so it can take the width the data column gave up.
			MainGrid.ColumnDefinitions[0].MaxWidth = int.MaxValue;
			MainGrid.ColumnDefinitions[1].MinWidth = 0;
			return;
		}

		// A quarter-star share, held between 90 and 200 pixels.
		MainGrid.ColumnDefinitions[1].Width = new System.Windows.GridLength(0.25, System.Windows.GridUnitType.Star);
		MainGrid.ColumnDefinitions[1].MaxWidth = 200;
		MainGrid.ColumnDefinitions[1].MinWidth = 90;
		MainGrid.ColumnDefinitions[0].MinWidth = 100;


		RecordRowData result = _viewModel.RowData;
		if (!result.IsRowLoaded)
		{
			var timer = System.Diagnostics.Stopwatch.StartNew();
			// CreateRowAsync runs on the thread pool, and the continuation resumes on the UI
			// context, so the grid work below stays on the UI thread.
			await System.Threading.Tasks.Task.Run(async () => await result.CreateRowAsync(false));
			if (version != _redrawVersion)
			{
				return;
			}
			App.Logger.LogDebug($"Lazy loaded row for {_viewModel.RecordName} in {timer.ElapsedMilliseconds} ms");
		}
		int i = 0;
		foreach (var value in result.Headers)
		{
			var cell = ExamHistoryView.CreateRowCell(i, value, System.Windows.Media.Brushes.White, 16, _viewModel?.RowData, System.Windows.HorizontalAlignment.Left);
			cell.Padding = new System.Windows.Thickness(5, 4, 5, 4);
			cell.DataContext = result;
			// Each header gets its own column of 80 to 350 pixels, and cell i is placed in column
			// i.
			RowDataGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { MinWidth = 80, MaxWidth = 350 });
			RowDataGrid.Children.Add(cell);
			System.Windows.Controls.Grid.SetColumn(cell, i);
			i++;
		}
	}
}
