/*
 * Edits one mutable record through a collection of per-trait value editors. It offers next and
 * previous navigation, a selected editor and conditional logic executors, and flags for loading,
 * changes after load, soft saving, edit mode and subsection presentation. When the record is shown
 * as a subsection, its editor links back to its parent editor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Mutable;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using Galsanex.Model;

namespace Galsanex.ViewModel;

public interface IRecordEditor : INotifyPropertyChanged
{
    ICommand NextCommand { get; }

    ICommand PreviousCommand { get; }

    ObservableCollection<RecordValueEditor> RecordTraits { get; }

    /// <summary>
    /// A plain sequence of editors, distinct from the observable RecordTraits collection.
    /// </summary>
    IEnumerable<RecordValueEditor> VisibleFormFields { get; }

    IList<EditorConditionalLogicExecutor> Conditions { get; }

    RecordValueEditor Selected { get; }

    ILogger Logger { get; }

    RecordType FinalRecordType { get; }

    bool Loaded { get; }

    bool HasChangesAfterLoad { get; }

    IApplication App { get; }

    IProjectStorage Storage { get; }

    bool IsSoftSaving { get; }

    bool HasPrepopulatedGeometry { get; }

    bool IsEdit { get; }

    MutableRecord Record { get; }

    bool PresentAsSubsection { get; }

    IRecordEditor SubsectionParent { get; }

    RecordViewModel ContextRecord { get; }

    /// <summary>
    /// A handler attached after this event has been raised does not see it, so Loaded can be
    /// checked as well.
    /// </summary>
    event EventHandler LoadComplete;

    Task Select(IRecordValueEditor selected);

    bool CanSave();

    /// <summary>
    /// The optional subsection record id defaults to an empty string, and the call yields an
    /// awaitable bool.
    /// </summary>
    Task<bool> SoftSave(string saveTriggerSubsectionRecordId = "");

    void Invalidate();
}
