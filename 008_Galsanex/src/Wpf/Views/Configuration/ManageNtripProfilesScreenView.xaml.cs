/*
 * Lets the user pick a file to import when the bound ManageNtripProfilesScreenViewModel raises
 * ImportFileRequested; the handler is added on bind and removed on unbind.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.Input;
using Galsanex.ViewModel;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Wpf;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using Galsanex.ViewModel.Configuration;

namespace Galsanex.Wpf.Views.Configuration;

[AutoView(typeof(ManageNtripProfilesScreenViewModel))]
public partial class ManageNtripProfilesScreenView
{
    public ManageNtripProfilesScreenView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs an open-file dialog inside e.HandleAsync; a chosen, existing file is passed back
    /// through NotifyBrowseCompleteAsync, while closing the dialog without a file sets Canceled.
    /// </summary>
    private async void OnImportFileRequested(object? sender, BrowseFileEventArgs e)
    {
        await e.HandleAsync(async () =>
        {
            OpenFileDialog dialog = new()
            {
                Title = e.Title,
                Filter = e.ToFilter(),
                CheckPathExists = true,
                CheckFileExists = true
            };

            if (dialog.ShowDialog() == true)
            {
                await e.NotifyBrowseCompleteAsync(dialog.FileName).ConfigureAwait(false);
            }
            else
            {
                e.Canceled = true;
            }
        }).ConfigureAwait(false);
    }

    partial void OnViewModelBound(ManageNtripProfilesScreenViewModel viewModel)
    {
        viewModel.ImportFileRequested += OnImportFileRequested;
    }

    /// <summary>
    /// Removing the handler on unbind keeps a view model that outlives this view from opening its
    /// dialog.
    /// </summary>
    partial void OnViewModelUnbound(ManageNtripProfilesScreenViewModel viewModel)
    {
        viewModel.ImportFileRequested -= OnImportFileRequested;
    }
}
