/*
 * Records each change to the host's captured points on a stack and reverts the most recent one
 * when the button is selected. Changes arrive from a DynamicData subscription and are stored as
 * NotifyCollectionChangedEventArgs, with a snapshot of the points when a clear occurs. Undo
 * applies the inverse edit through the parent's captured-point methods. A shared flag stops those
 * edits from being recorded again. StartTransaction and EndTransaction bracket a group of changes
 * so that a single undo reverts the whole group.
 */
using GARRINIX.Geometry;
namespace Galsanex.ViewModel.Map;

using System.Collections.Specialized;
using DynamicData;
using Microsoft.Extensions.Logging;
using Mvvm;
using Properties;
using Galsanex.Model;

public class UndoButton : MapFeatureButton
{
    public UndoButton(MapFeatureViewModel host) : base(host, StringResources.MapFeature_UndoButton, AppIcon.Undo)
    {
        // ForEachChange delivers each individual list change, including each item of a batch. The
        // subscription is released in Dispose.
        _subscription = host.CapturedPointsSource.Connect()
            .ForEachChange(OnCapturedPointsChanged)
            .Subscribe();
    }

    /// <summary>
    /// The second element holds a snapshot of points only for Clear entries and transaction
    /// markers, and is null otherwise.
    /// </summary>
    private readonly Stack<(NotifyCollectionChangedEventArgs change, ICollection<Point2D>? state)> _changes = [];

    private void OnCapturedPointsChanged(Change<Point2D> change)
    {
        // Points loaded at start-up are not recorded, so undo cannot remove them.
        if ( Parent.Loading )
        {
            Logger.LogDebug("Undo stack is ignoring captured point changes during initial load");
            return;
        }
        // Undo edits the parent's points, and those edits come back through this subscription.
        // Without this guard, each undo would push a new entry.
        if ( _isUndo )
        {
            Logger.LogDebug("Ignoring change {change} because it is an undo operation", change.Reason);
            return;
        }
        switch ( change.Reason )
        {
            case ListChangeReason.Add:
                _changes.Push((new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, change.Item.Current, change.Item.CurrentIndex), null));
                break;
            case ListChangeReason.AddRange:
                _changes.Push((new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, change.Range.ToList(), change.Range.Index), null));
                break;
            case ListChangeReason.Replace:
                _changes.Push((new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, change.Item.Current, change.Item.Previous.Value, change.Item.CurrentIndex), null));
                break;
            case ListChangeReason.Remove:
                _changes.Push((new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, change.Item.Current, change.Item.CurrentIndex), null));
                break;
            case ListChangeReason.RemoveRange:
                _changes.Push((new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, change.Range.ToList(), change.Range.Index), null));
                break;
            case ListChangeReason.Refresh:
                throw new NotSupportedException();
            case ListChangeReason.Moved:
                _changes.Push((new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Move, change.Item.Current, change.Item.CurrentIndex, change.Item.PreviousIndex), null));
                break;
            case ListChangeReason.Clear:
                // A Reset carries no items, so the cleared points are stored as state for PopUndo
                // to restore.
                _changes.Push((new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset), change.Range.ToList()));
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
        // Enables the button whenever at least one entry is on the stack.
        Invalidate();
    }
    private readonly System.IDisposable _subscription;

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if ( disposing )
            _subscription.Dispose();
    }

    public int UndoStackCount => _changes.Count;

    protected override Task OnSelect()
    {
        if ( PopUndo() )
            Invalidate();
        return Task.CompletedTask;
    }

    private bool PopUndo()
    {
        if ( _changes.Count == 0 )
        {
            Logger.LogInformation("Nothing to UNDO");
            return false;
        }
        _isUndo = true;
        var (args, state) = _changes.Pop();
        // An End marker starts a bulk undo, and the matching Start marker ends it.
        if ( args is TransactionMarker marker )
        {
            // if transactions become more complex this might be a use case for the Command pattern
            if ( marker.Type == TransactionMarker.TransactionType.Start )
            {
                Logger.LogInformation("Finished bulk undo");
                _isUndo = false;
                return false;
            }
            var count = 0;
            // Each pass undoes one entry. A nested End marker recurses and counts as one change.
            // The loop also stops when the stack empties.
            while ( PopUndo() )
            {
                count++;
            }
            Logger.LogInformation("Finished undo of bulk transaction with {count} changes", count);
            _isUndo = false;
            return true;
        }
        switch ( args.Action )
        {
            case NotifyCollectionChangedAction.Add:
            {
                foreach ( var item in args.NewItems!.OfType<Point2D>() )
                {
                    // Removing at the same index repeatedly works because each removal shifts the
                    // later points down. For example, three points added at index 2 are undone by
                    // removing at 2 three times.
                    if ( args.NewStartingIndex != -1 )
                        Parent.RemoveCapturedPointAt(args.NewStartingIndex);
                    else
                        Parent.RemoveCapturedPoint(item);
                }
                break;
            }
            case NotifyCollectionChangedAction.Move:
            {
                // The arguments are swapped so the point moves from its current index back to its
                // previous one.
                Parent.MoveCapturedPoint(args.NewStartingIndex, args.OldStartingIndex);
                break;
            }
            case NotifyCollectionChangedAction.Remove:
            {
                // Removed points are reinserted in order from the original index. For example, two
                // points removed at index 4 go back at indexes 4 and 5.
                var index = args.OldStartingIndex;
                foreach ( var item in args.OldItems!.OfType<Point2D>() )
                {
                    Parent.InsertCapturedPoint(index, item);
                    index++;
                }
                break;
            }
            case NotifyCollectionChangedAction.Replace:
            {
                // Replace entries store the replaced points as OldItems, which are written back
                // over the current ones.
                var index = args.NewStartingIndex;
                foreach ( var item in args.OldItems!.OfType<Point2D>() )
                {
                    Parent.ReplaceCapturedPoint(index, item);
                    index++;
                }
                break;
            }
            case NotifyCollectionChangedAction.Reset:
            {
                // The snapshot taken when the points were cleared restores the whole list.
                Parent.ResetCapturedPoints(state!);
                break;
            }
            default:
                throw new ArgumentOutOfRangeException();
        }
        _isUndo = false;
        return true;
    }

    public override void Invalidate()
    {
        IsEnabled = _changes.Count > 0;
    }

    private bool _isUndo;

    /// <summary>
    /// Call this before a group of edits and EndTransaction after them, so the End marker is popped
    /// first during undo.
    /// </summary>
    public void StartTransaction()
    {
        var list = Parent.CapturedPoints.ToList();
        _changes.Push((new TransactionMarker(TransactionMarker.TransactionType.Start), list));
    }

    public void EndTransaction()
    {
        var list = Parent.CapturedPoints.ToList();
        _changes.Push((new TransactionMarker(TransactionMarker.TransactionType.End), list));
    }

    /// <summary>
    /// Deriving from the Reset args lets markers share the change stack with ordinary entries.
    /// </summary>
    internal class TransactionMarker : NotifyCollectionChangedEventArgs
    {
        internal enum TransactionType
        {
            Start,
            End,
        }

        public TransactionMarker(TransactionType type) : base(NotifyCollectionChangedAction.Reset)
        {
            Type = type;
        }

        public TransactionType Type
        {
            get;
        }
    }
}
