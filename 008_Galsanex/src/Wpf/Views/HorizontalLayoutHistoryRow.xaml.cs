/*
 * Shows a read-only historical row for a record, with one cell under each column of the nearest
 * enclosing HorizontalRecordEditLayout. On Loaded it takes the RecordViewModel from DataContext
 * and fetches the column list from that ancestor layout, retrying every 50 ms for about 3 seconds
 * while the list is null. If the view model has no RowData, it builds one on a thread-pool thread
 * from the column headers and then queues DisplayRowData on the UI thread. DisplayRowData rebuilds
 * the cells and keeps each cell as wide as its column through SizeChanged handlers recorded in
 * _sizeHandlers. Those handlers are detached before every rebuild.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Galsanex.ViewModel;
using Galsanex.Model;

namespace Galsanex.Wpf.Views;

public partial class HorizontalLayoutHistoryRow : UserControl
{
    /// <summary>
    /// Cached after the first non-null fetch. Its order sets both the order of the cells and the
    /// index passed to each cell.
    /// </summary>
    private IList<(RecordTypeTraitSpreadsheetColumn column, RecordDataColumnHeader rowHeader)> _columns;
    /// <summary>
    /// Found once by walking up the visual tree and then reused.
    /// </summary>
    private HorizontalRecordEditLayout? _parentLayout;
    private RecordViewModel? _viewModel;
    /// <summary>
    /// Each handler added to a column, kept so it can be removed later. Otherwise the columns would
    /// go on resizing discarded cells.
    /// </summary>
    private readonly List<(RecordTypeTraitSpreadsheetColumn column, SizeChangedEventHandler handler)> _sizeHandlers = new();

    public HorizontalLayoutHistoryRow()
    {
        // The work waits for Loaded because the ancestor layout can only be reached through the
        // visual tree once the row is part of it.
        Loaded += OnRowLoaded;

        InitializeComponent();
    }

    private async void OnRowLoaded(object sender, RoutedEventArgs e)
    {
        if (this.DataContext is RecordViewModel recordVM && _viewModel != recordVM)
        {
            bool dataContextChanged = _viewModel != recordVM;
            if (!dataContextChanged && RowPanel.Children.Count > 0)
            {
                return;
            }

            _viewModel = recordVM;

            // There are three paths. Without RowData, CreateRowData builds the data and also
            // displays it. With RowData but no cached columns, the columns are fetched and then
            // shown. With both, the row is only redrawn.
            if (recordVM.RowData == null) 
            {
                await CreateRowData();
            }
            else if (_columns == null)
            {
                await FetchColumns();
                DisplayRowData();
            }
            else if (RowPanel.Children.Count == 0 || dataContextChanged)
            {
                DisplayRowData();
            }
        }
    }

    /// <summary>
    /// FetchColumns already polls. This loop adds up to about 3 more seconds of waiting only when
    /// FetchColumns returns null.
    /// </summary>
    private async Task CreateRowData()
    {
        var columns = await FetchColumns();

        Stopwatch sw = Stopwatch.StartNew();
        while (columns == null)
        {
            if (sw.ElapsedMilliseconds > 3000)
            {
                break;
            }
            await Task.Delay(50);
            columns = await FetchColumns();
        }
        if (columns == null)
        {
            App.Logger.LogWarning($"Failed to find columns to use for historical row data on {_viewModel.RecordName}");

            return;
        }

        App.Logger.LogDebug($"It took {sw.ElapsedMilliseconds} ms for columns to load");
        App.Logger.LogDebug($"Loading historical row data for {_viewModel.RecordName}");

        await Task.Run(async () =>
        {
            // The row is built only from the headers, in column order.
            _viewModel.RowData = new RecordRowData(_viewModel, columns.Select(c => c.rowHeader).ToArray());

            await _viewModel.RowData.CreateRowAsync(false);
        });

        // RowPanel belongs to the UI thread, so the display step is queued there rather than run
        // on the Task.Run thread.
        System.Mvvm.Current.BeginInvokeOnUI(DisplayRowData);
    }

    /// <summary>
    /// Returns _columns at once when it is cached. The retry loop stops only on a non-null result,
    /// so an empty list is returned after one debug log.
    /// </summary>
    private async Task<IList<(RecordTypeTraitSpreadsheetColumn column, RecordDataColumnHeader rowHeader)>> FetchColumns()
    {
        if (_columns == null)
        {
            _parentLayout ??= GetHorizontalRecordEditlayout();
            if (!_parentLayout.IsLoaded)
            {
                App.Logger.LogWarning($"Parent was not loaded when {_viewModel.RecordName} loaded");
            }

            _columns = await _parentLayout.GetColumns();
            if (_columns == null || _columns.Count == 0)
            {
                App.Logger.LogDebug($"Failed to find columns when {_viewModel.RecordName} was loaded. Performing delayed load...");

                Stopwatch sw = Stopwatch.StartNew();
                while (_columns == null)
                {
                    if (sw.ElapsedMilliseconds > 3000)
                    {
                        break;
                    }
                    // With 50 ms between attempts and a 3000 ms cap, this makes at most about 60
                    // further calls to GetColumns.
                    await Task.Delay(50);
                    _columns = await _parentLayout.GetColumns();
                }
                if (_columns == null)
                {
                    App.Logger.LogWarning($"Failed to find columns to use for historical row data on {_viewModel.RecordName}");

                    return null;
                }
                else
                {
                    App.Logger.LogDebug($"It took {sw.ElapsedMilliseconds} ms for columns to load");
                }
            }
        }

        return _columns;
    }

    private void DisplayRowData()
    {
        // Handlers are removed before the cells are cleared, so repeated displays don't pile up
        // handlers on the columns.
        foreach (var (column, handler) in _sizeHandlers)
        {
            column.SizeChanged -= handler;
        }
        _sizeHandlers.Clear();
        if (RowPanel.Children.Count > 0)
        {
            RowPanel.Children.Clear();
        }

        if (_columns == null)
        {
            App.Logger.LogWarning($"Cannot display row data for {_viewModel.RecordName} because columns have not been fetched");
            return;
        }

        App.Logger.LogDebug($"Displaying historical row data for {_viewModel.RecordName}");

        int index = 0;
        foreach ((RecordTypeTraitSpreadsheetColumn columnView, RecordDataColumnHeader header) in _columns)
        {
            var cellView = CreateHistoricalCell(columnView, header, _viewModel, index);

            RowPanel.Children.Add(cellView);

            index++;
        }

        // The RecordText placeholder shows only when no cell was added, for example when the
        // column list is empty.
        RecordText.Visibility = index > 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private UIElement CreateHistoricalCell(RecordTypeTraitSpreadsheetColumn columnView, RecordDataColumnHeader header, RecordViewModel viewModel, int index)
    {
        // Creates a cell that is only for displaying data
        var cellView = ExamHistoryView.CreateRowCell(index, header, null, 16, viewModel.RowData, HorizontalAlignment.Center);
        // The width is copied now and again on each SizeChanged of the column.
        cellView.Width = columnView.ActualWidth;

        SizeChangedEventHandler handler = (object sender, SizeChangedEventArgs args) =>
        {
            cellView.Width = columnView.ActualWidth;
        };
        columnView.SizeChanged += handler;
        _sizeHandlers.Add((columnView, handler));

        return cellView;
    }

    /// <summary>
    /// Returns the nearest HorizontalRecordEditLayout ancestor, or null once the walk passes the
    /// root.
    /// </summary>
    private HorizontalRecordEditLayout? GetHorizontalRecordEditlayout()
    {
        DependencyObject current = this;
        while (current != null)
        {
            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            if (current is HorizontalRecordEditLayout)
            {
                return current as HorizontalRecordEditLayout;
            }
        }

        return null;
    }
}
