using System.Collections.ObjectModel;
using System.ComponentModel;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.ViewModel;

namespace Galsanex.Data;

/// <summary>
/// Sorter of Record Type objects into folders
/// </summary>
public class RecordTypeTreeSorter : IRecordTypeTree, INotifyPropertyChanged
{
    /// <summary>
    /// Create a sorter from seed records, allowing missing parents as a root record type
    /// </summary>
    /// <param name="seedRecordTypes">Seed record types</param>
    /// <param name="allowMissingParent">If true, missing parent ids will be a valid root</param>
    public RecordTypeTreeSorter(IEnumerable<RecordType> seedRecordTypes, bool allowMissingParent = false)
    {
        // Assigned before the items are built, since each item is handed this sorter.
        AllowMissingParents = allowMissingParent;
        // ToDictionary throws if two seed record types share an Id.
        RecordTypeDictionary = seedRecordTypes.Select(f => new RecordTypeTreeItemViewModel(f, this)).ToDictionary(f => f.Key.Id);
    }

    /// <summary>
    /// Tree of all RecordTypes
    /// </summary>
    private ObservableCollection<RecordTypeTreeItemViewModel> _allRecordTypes;

    /// <summary>
    /// Map of all RecordTypes by Id
    /// </summary>
    public IReadOnlyDictionary<string, RecordTypeTreeItemViewModel> RecordTypeDictionary { get; }

    /// <summary>
    /// The collection of records is sorted into a tree
    /// </summary>
    /// <returns>The sorted list</returns>
    public List<RecordType> GetSortedRecordTypes()
    {
        // Built once and cached; later calls reuse the same collection without re-sorting.
        if (_allRecordTypes is null)
        {
            // ToList runs the invalidation on every item before Sort compares any of them.
            var items = RecordTypeDictionary.Values.Select(f =>
            {
                // Make sure the tree path is clean
                f.InvalidateTreePath();
                return f;
            }).ToList();
            // List.Sort is unstable, so items comparing equal have no guaranteed order.
            items.Sort((f1, f2) => f1.CompareTo(f2));
            _allRecordTypes = new ObservableCollection<RecordTypeTreeItemViewModel>(items);
        }

        // A new list each call, so callers cannot alter the cached tree's order.
        return _allRecordTypes.Select(f => f.Key).ToList();
    }

    /// <summary>
    /// Get a sorted tree of record types
    /// </summary>
    /// <returns>Observable list of records that is sorted already</returns>
    public ObservableCollection<RecordTypeTreeItemViewModel> GetSortedRecordTypeTree()
    {
        // Called only to ensure _allRecordTypes is built.
        GetSortedRecordTypes();
        return _allRecordTypes;
    }

    /// <summary>
    /// Return a sorted tree so users can navigate it
    /// </summary>
    public ObservableCollection<RecordTypeTreeItemViewModel> AllRecordTypes => GetSortedRecordTypeTree();

    /// <summary>
    /// If true, a missing parent is a root
    /// </summary>
    public bool AllowMissingParents { get; }

    /// <summary>
    /// Event fired when a property changes
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Sort a collection of record types into a folder tree
    /// </summary>
    public static List<RecordType> GetSortedList(IEnumerable<RecordType> forms)
    {
        // Missing parents are not allowed here.
        var sorter = new RecordTypeTreeSorter(forms);
        return sorter.GetSortedRecordTypes();
    }

    protected void RaisePropertyChange(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
