/*
 * Wraps a ReferenceRecord for display. The constructor filters the record's attributes into
 * Fields. The commands pass selection to a callback supplied by the caller and send navigation as
 * a NavigateMessage that carries the record's geometry, name, color and icon. Navigation is
 * enabled only while the record has a geometry.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using GARRINIX.Geometry; using Galsanex.Data;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using System.Windows.Input;

namespace Galsanex.ViewModel.Map;

public class ReferenceRecordViewModel : ObservableObject
{
    /// <summary>
    /// These names are matched against keys already converted by FormatKey, so they are written in
    /// title case.
    /// </summary>
    string[] _ignoredFields =
        ["Tessellate", "Extrude", "Visibility"];

    Action<ReferenceRecordViewModel> _select;

    Action _deselect;
    AsyncRelayCommand _navigateCommand;

    public ReferenceRecordViewModel(ReferenceRecord record,
                                    Action<ReferenceRecordViewModel> select,
                                    Action deselect = null)
    {
        Record = record;

        // Keeps only attributes with a non-blank value and a key not in the ignored list, in the
        // dictionary's enumeration order.
        Fields = new List<RecordField>(
            from x in Record.Attributes
            where !string.IsNullOrWhiteSpace(x.Value) && !_ignoredFields.Contains(x.Key)
            select new RecordField(x.Key, x.Value)
        );

        _select = select;
        Icon = record.Icon;
        _deselect = deselect;
    }

    public List<RecordField> Fields { get; init; }

    public ReferenceRecord Record { get; init; }

    public AppIcon Icon { get; init; }

    public bool CanNavigate => Record.Geometry != null;
    /// <summary>
    /// The command is created once and cached; its can-execute check reads Geometry each time it is
    /// evaluated.
    /// </summary>
    public AsyncRelayCommand NavigateCommand => _navigateCommand ??= new AsyncRelayCommand(Navigate,
                                                    () => CanNavigate);
    /// <summary>
    /// A new command is built on every read, and its callback receives this view model.
    /// </summary>
    public ICommand SelectedCommand => new RelayCommand(() => _select(this));

    public void DeselectRecord() => _deselect?.Invoke();

    private async Task Navigate()
    {
        var message = new NavigateMessage(Record.Geometry, Record.Name) { Color = Record.Color, Icon = Record.Icon };

        await message.Show();
    }
}
