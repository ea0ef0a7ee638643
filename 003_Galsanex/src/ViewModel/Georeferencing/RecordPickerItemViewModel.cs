/*
 * Pairs a Record with a fixed coordinate pair so it can be shown as an entry in a selectable list.
 * Name and type name are read from the record on each access. Only IsSelected raises change
 * notifications.
 */
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel.Georeferencing;

public class RecordPickerItemViewModel : ViewModelBase
{
    #region FIELDS

    private bool _isSelected;

    #endregion // FIELDS

    #region CONSTRUCTORS

    public RecordPickerItemViewModel(Record record, double latitude, double longitude)
    {
        Record = record;
        Latitude = latitude;
        Longitude = longitude;
    }

    #endregion // CONSTRUCTORS

    #region PROPERTIES

    public Record Record { get; }

    public string Name => Record.Name;

    public string RecordTypeName => Record.RecordType.Name;

    public double Latitude { get; }

    public double Longitude { get; }

    /// <summary>
    /// Five decimal places, so 47.123456 shows as "47.12346".
    /// </summary>
    public string PositionDisplay => $"{Latitude:F5}, {Longitude:F5}";

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    #endregion // PROPERTIES
}
