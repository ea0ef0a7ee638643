/*
 * Record type tree items, held both by string key and in an observable collection, plus a flag
 * allowing missing parents.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Galsanex.ViewModel;

public interface IRecordTypeTree : INotifyPropertyChanged
{
    IReadOnlyDictionary<string, RecordTypeTreeItemViewModel> RecordTypeDictionary { get; }

    ObservableCollection<RecordTypeTreeItemViewModel> AllRecordTypes { get; }

    bool AllowMissingParents { get; }
}
