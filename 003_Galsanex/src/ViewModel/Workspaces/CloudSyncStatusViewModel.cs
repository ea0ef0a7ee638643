/*
 * Tracks how many push operations a synchronizable storage still has queued and exposes that as a
 * count, a superscript string and a pending-changes flag. The constructor subscribes to
 * SyncStateChanged and computes the values once, each later state change recomputes them, and
 * Dispose unsubscribes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel.Workspaces;

public partial class CloudSyncStatusViewModel : ViewModelBase
{
    public CloudSyncStatusViewModel(ISynchronizableDataStorage storage)
    {
        Storage = storage;
        Storage.SyncStateChanged += OnSyncStateChanged;
        
        InvalidatePending();
    }

    private void OnSyncStateChanged(object sender, EventArgs e)
    {
        InvalidatePending();
    }

    private void InvalidatePending()
    {
        // Record and attachment pushes are summed, so 3 + 2 gives 5, shown as "⁵".
        PendingPushCount = Storage.PendingPushOperations + Storage.PendingAttachmentPushOperations;
        
        // In offline-only storage the flag stays false even when the count is above zero.
        if (Storage.IsOfflineOnly)
            HasPendingLocalChanges = false;
        else
            HasPendingLocalChanges = Storage.PendingPushOperations > 0 || Storage.PendingAttachmentPushOperations > 0;
    }

    public long PendingPushCount
    {
        get;
        private set
        {
            // SetProperty returns true only when the value differs, so the superscript text is
            // rebuilt only on a real change.
            if (SetProperty(ref field, value))
                PendingPushCountSuperScript = SuperscriptConverter.ToSuperscript(PendingPushCount);
        }
    }

    [ObservableProperty]
    public partial string PendingPushCountSuperScript { get; private set; }
    
    public ISynchronizableDataStorage Storage { get; }


    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        
        // Detaching the handler stops the storage from holding and calling this view model after
        // disposal.
        Storage.SyncStateChanged -= OnSyncStateChanged;
    }

    [ObservableProperty]
    public partial bool HasPendingLocalChanges { get; private set; }

    public static class SuperscriptConverter
    {
        private static readonly Dictionary<char, char> SuperscriptMap = new()
        {
            { '0', '⁰' }, { '1', '¹' }, { '2', '²' }, { '3', '³' }, { '4', '⁴' },
            { '5', '⁵' }, { '6', '⁶' }, { '7', '⁷' }, { '8', '⁸' }, { '9', '⁹' }, 
            { '-', '⁻' }
        };

        public static string ToSuperscript(long number)
        {
            // Each character of the decimal text is mapped, and characters without an entry stay
            // as they are; -12 becomes "⁻¹²".
            return new (number.ToString().Select(c => SuperscriptMap.GetValueOrDefault(c, c)).ToArray());
        }
    }
}
