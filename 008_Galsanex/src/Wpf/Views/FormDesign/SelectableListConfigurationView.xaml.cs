/*
 * Code-behind for editing a selectable list's items. It follows DataContext to the current list
 * configuration view model and moves its import-request subscription whenever the context changes.
 * An import request opens a file dialog and passes the chosen path back through the request's
 * event args. Typing in the add box clears any list selection, and Enter adds the entered item.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Galsanex.ViewModel;
using Galsanex.ViewModel.RecordTypeDesign;
using Galsanex.Wpf.Properties;

namespace Galsanex.Wpf.Views.FormDesign;

/// <summary>
/// Interaction logic for SelectableListConfigurationView.xaml
/// </summary>
public partial class SelectableListConfigurationView
{
    /// <summary>
    /// The view model currently subscribed to, kept so its handler can be detached when DataContext
    /// changes.
    /// </summary>
    private SelectableListConfigurationControl? _viewModel;

    /// <summary>
    /// Light Contsructor
    /// </summary>
    public SelectableListConfigurationView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        // The handler is detached from the previous view model first, so an old view model does
        // not keep raising imports into this view.
        if (_viewModel != null)
        {
            _viewModel.ImportRequested -= OnImportRequested;
        }
            
        // A DataContext of another type leaves the field null, and no subscription is made.
        _viewModel = DataContext as SelectableListConfigurationControl;
            
        if (_viewModel != null)
        {
            _viewModel.ImportRequested += OnImportRequested;
        }
    }
        
    /// <summary>
    /// Runs the dialog inside the args' HandleAsync. The file filter comes from the request itself,
    /// and the dialog only accepts existing files.
    /// </summary>
    private async void OnImportRequested(object? sender, BrowseFileEventArgs e)
        => await e.HandleAsync(async () =>
        {
            var ofd = new Microsoft.Win32.OpenFileDialog
            {
                Filter = e.ToFilter(),
                Title = StringResources.FormDesign_ImportListItemsTitle,
                CheckFileExists = true,
            };

            // ShowDialog returns a nullable bool, and GetValueOrDefault maps cancel or null to
            // false, so a cancelled dialog notifies nothing.
            if (ofd.ShowDialog(MainWindow.Main).GetValueOrDefault())
            {
                await e.NotifyBrowseCompleteAsync(ofd.FileName).ConfigureAwait(false);
            }
        }).ConfigureAwait(false);

    private void OnAddTextBoxKeyUp(object sender, KeyEventArgs e)
    {
        if (_viewModel == null)
        {
            return;
        }
        
        // Typing text while an item is selected clears the selection, so entering a new item does
        // not act on the selected one.
        if (!string.IsNullOrEmpty(AddTextBox.Text) && SelectItemsListBox.SelectedItem != null)
        {
            _viewModel.Selected = null!;
        }

        // Enter is marked handled and runs the view model's add command without a parameter.
        if (e.Key == Key.Enter && _viewModel != null)
        {
            e.Handled = true;
            _viewModel.AddCommand.Execute(null);
        }
    }
}
