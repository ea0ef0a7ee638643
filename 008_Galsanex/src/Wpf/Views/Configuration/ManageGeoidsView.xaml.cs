/*
 * Keeps the labels of the download and delete/select buttons in step with the
 * ManageGeoidsViewModel set as DataContext. When the DataContext changes, the view unhooks from
 * the previous view model and hooks the new one. A change to either selected geoid is then
 * re-raised as this control's own PropertyChanged for the matching label, so XAML bindings to that
 * label refresh. Each label is built on read from the view model's selection mode and the selected
 * geoid's name.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Wpf;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Galsanex.Data.Geoids;
using Galsanex.ViewModel.Configuration;

namespace Galsanex.Wpf.Views.Configuration;

[AutoView(typeof(ManageGeoidsViewModel))]
public partial class ManageGeoidsView : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Null when the DataContext is not a ManageGeoidsViewModel; the labels then read "Download "
    /// and "Delete " with no name.
    /// </summary>
    private ManageGeoidsViewModel? _viewModel;

    public ManageGeoidsView()
    {
        // Hooked before InitializeComponent so a DataContext assigned while the XAML loads is also
        // picked up.
        DataContextChanged += OnDataContextChanged;
        InitializeComponent();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Gets the selected online geoid download button text.
    /// </summary>
    public string DownloadSelectedGeoidText =>
        _viewModel?.IsSelectionMode == true
            ? $"Download & select {_viewModel.SelectedOnlineGeoid?.Name}"
            : $"Download {_viewModel?.SelectedOnlineGeoid?.Name}";

    /// <summary>
    /// Gets the selected downloaded geoid delete button text.
    /// </summary>
    public string DeleteSelectedGeoidText =>
        _viewModel?.IsSelectionMode == true
            ? $"Select {_viewModel.SelectedDownloadedGeoid?.Name}"
            : $"Delete {_viewModel?.SelectedDownloadedGeoid?.Name}";

    /// <summary>
    /// Gets the delete button text.
    /// </summary>
    public string DeleteButtonText => "Delete";

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhooked first so a replaced view model no longer raises label updates on this view.
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _viewModel = DataContext as ManageGeoidsViewModel;

        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the two selection properties are forwarded; other view model changes raise nothing
        // here.
        switch (e.PropertyName)
        {
            case nameof(ManageGeoidsViewModel.SelectedOnlineGeoid):
                OnPropertyChanged(nameof(DownloadSelectedGeoidText));
                break;
            case nameof(ManageGeoidsViewModel.SelectedDownloadedGeoid):
                OnPropertyChanged(nameof(DeleteSelectedGeoidText));
                break;
        }
    }
}
