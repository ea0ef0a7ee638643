/*
 * Turns any INotifyCollectionChanged collection into a DynamicData change-set stream by replaying
 * each collection event onto a source list that mirrors it, using indexes from the event arguments
 * where they are given.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using DorneBex.DataSync;
using Galsanex.ViewModel.Map; using Galsanex.Services;

namespace Galsanex
{
    public static class NotifyCollectionChangedExtensions
    {
        public static IObservable<IChangeSet<T>> ToObservableChangeSet<T>(this INotifyCollectionChanged collection)
        {
            // Each subscriber gets its own mirror list and event subscription, and disposing the
            // subscription stops the replay.
            return ObservableChangeSet.Create<T>(observableList =>
            {
                IDisposable subscriber = collection.ObserveCollectionChanges().Subscribe(
                    change => HandleChange(change, observableList));

                return new System.Reactive.Disposables.CompositeDisposable(subscriber);
            });
        }

        static void HandleChange<T>(System.Reactive.EventPattern<NotifyCollectionChangedEventArgs> change, ISourceList<T> observableList)
        {
            switch (change.EventArgs.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    int insertAt = change.EventArgs.NewStartingIndex;
                    // Items that are not of type T are filtered out here.
                    var newItems = change.EventArgs.NewItems.OfType<T>();
                    // An index of -1 means the event gave no position, so the items are appended
                    // instead.
                    if (insertAt > -1)
                    {
                        observableList.InsertRange(newItems, insertAt);
                    }
                    else
                    {
                        observableList.AddRange(newItems);
                    }

                    break;
                case NotifyCollectionChangedAction.Move:
                    int oldFrom = change.EventArgs.OldStartingIndex;
                    int newFrom = change.EventArgs.NewStartingIndex;
                    int size = change.EventArgs.OldItems.Count;
                    // Moves the block one item at a time; towards a lower index both indexes advance
                    // together, towards a higher index each item goes to the end of the target block.
                    for (int i = 0; i < size; i++)
                    {
                        if (newFrom > oldFrom)
                        {
                            // Example: a block of 2 at index 1 moved to 4 runs Move(1, 5) twice.
                            // After each move the next block item slides down into index 1.
                            observableList.Move(oldFrom, newFrom + size - 1);
                            continue;
                        }

                        observableList.Move(oldFrom, newFrom);
                        oldFrom++;
                        newFrom++;
                    }

                    break;
                case NotifyCollectionChangedAction.Remove:
                    // Removes by the event's index when known, otherwise by item value.
                    if (change.EventArgs.OldStartingIndex > -1)
                    {
                        observableList.RemoveRange(change.EventArgs.OldStartingIndex, change.EventArgs.OldItems.Count);
                    }
                    else
                    {
                        observableList.RemoveMany(change.EventArgs.OldItems.OfType<T>());
                    }
                    break;
                case NotifyCollectionChangedAction.Replace:
                    // Old and new items are paired by position inside one edit, and each old value
                    // is replaced with its paired new value. Zip stops at the shorter list.
                    observableList.Edit(s => change.EventArgs.OldItems.OfType<T>().Zip(
                            change.EventArgs.NewItems.OfType<T>(), (removed, replacement) => new
                            {
                                Removed = removed,
                                Replacement = replacement
                            })
                        .ForEach(i => s.Replace(i.Removed, i.Replacement)));
                    break;

                case NotifyCollectionChangedAction.Reset:
                    observableList.Edit(s =>
                    {
                        s.Clear();
                        // A reset reloads everything from the sender when it is enumerable.
                        // Otherwise the mirror is left empty.
                        if (change.Sender is IEnumerable items) s.AddRange(items.OfType<T>());
                    });
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
