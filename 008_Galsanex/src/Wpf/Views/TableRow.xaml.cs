/*
 * Shows one record row and builds its row data lazily. The ViewModel property is set from the
 * DataContext. It moves PropertyChanged handlers from the old RecordViewModel and its RowData to
 * the new ones. InvalidateView runs on Loaded, whenever TableHeader is assigned, and when the view
 * model reports a RowData change. It creates RecordRowData from the header's shared
 * RecordTypeHeader, or from a newly built form header, then loads the row if it is not loaded yet.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DevExpress.Xpf.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Model;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views;

/// <summary>
/// Interaction logic for TableRow.xaml
/// </summary>
public partial class TableRow : UserControl
{
    public TableRow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoad;
        InitializeComponent();
    }

    public Galsanex.Model.RecordViewModel ViewModel
    {
        get => _viewModel;
        // Old handlers are detached first so a replaced model no longer drives this row; RowData
        // is subscribed only if present at assignment time.
        set
        {
            if (_viewModel != null)
            {
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                if (_viewModel.RowData != null)
                {
                    _viewModel.RowData.PropertyChanged -= OnRowDataChanged;
                }
            }

            _viewModel = value;

            if (_viewModel != null)
            {
                _viewModel.PropertyChanged += OnViewModelPropertyChanged;
                if (_viewModel.RowData != null)
                {
                    _viewModel.RowData.PropertyChanged += OnRowDataChanged;
                }
            }
        }
    }

    public TableHeader TableHeader
    {
        get => _tableHeader;
        set
        {
            _tableHeader = value;
            InvalidateView();
        }
    }

    private void OnLoad(object sender, RoutedEventArgs e)
    {
        InvalidateView();
    }

    private void OnDataContextChanged(
        object sender,
        DependencyPropertyChangedEventArgs e
    )
    {
        ViewModel = DataContext as Galsanex.Model.RecordViewModel;
    }

    private TableHeader _tableHeader;
    private RecordViewModel _viewModel;

    private void OnRowDataChanged(object sender, PropertyChangedEventArgs e)
    {
    }

    private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // A new RowData instance may not be loaded yet, so the view is re-evaluated.
        if (e.PropertyName.Equals(nameof(Galsanex.Model.RecordViewModel.RowData)))
        {
            InvalidateView();
        }
    }

    private async void InvalidateView()
    {
        // Row data is built only once both the view model and the header's SearchViewModel exist;
        // until then the TableHeader setter or Loaded must call again.
        if (ViewModel != null && ViewModel.RowData == null)
        {
            if (TableHeader?.ViewModel != null)
            {
                // The header's shared RecordTypeHeader is preferred; only when it is null is a
                // form header built from storage, unit settings and record type.
                var recordHeaders = TableHeader.ViewModel.RecordTypeHeader
                        ?? await RecordDataColumnHeader.CreateFormHeader(ViewModel.Storage, ViewModel.AppSettings.UnitSystem, ViewModel.AppSettings.UnitPreference, ViewModel.RecordType);
                ViewModel.RowData = new RecordRowData(ViewModel, recordHeaders);
            }
        }

        // The IsRowLoaded check keeps repeated calls from load, header assignment and RowData
        // changes from reloading a finished row.
        if (ViewModel?.RowData != null && !ViewModel.RowData.IsRowLoaded)
        {
            await ViewModel.RowData.CreateRowAsync();
        }
    }
}
