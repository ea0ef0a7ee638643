/*
 * Maps the panel's radio group onto the record picker's type filter: the all-types button clears
 * the filter, and each other button sets it to its own text.
 */
using System.Windows;
using System.Windows.Controls;
using Galsanex.ViewModel.Georeferencing;

namespace Galsanex.Wpf.Views.Georeferencing;

/// <summary>
/// Record picker with a type radio group. Sets the type filter on
/// <see cref="RecordPickerViewModel"/>.
/// </summary>
public partial class RecordPickerPanel : UserControl
{
    public RecordPickerPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// This can be null despite the null-forgiving operator, when DataContext is not a
    /// GeoreferenceImageViewModel or has no picker, so both handlers check it.
    /// </summary>
    private RecordPickerViewModel RecordPicker =>
        (DataContext as GeoreferenceImageViewModel)?.RecordPicker!;

    private void OnAllTypesChecked(object sender, RoutedEventArgs e)
    {
        var vm = RecordPicker;
        if (vm != null) vm.SelectedTypeFilter = null;
    }

    private void OnTypeChecked(object sender, RoutedEventArgs e)
    {
        var vm = RecordPicker;
        if (vm == null) return;
        // Only string Content counts; a button whose content is some other element leaves the
        // filter unchanged.
        if (sender is RadioButton rb && rb.Content is string type)
        {
            vm.SelectedTypeFilter = type;
        }
    }
}
