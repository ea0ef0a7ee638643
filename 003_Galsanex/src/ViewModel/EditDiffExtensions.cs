/*
 * Brings a list into line with a new list in place, editing only where the two differ. Both public
 * overloads hand off to one index walk. At each position the walk keeps an equal item, removes a
 * current item that is absent from the new list, inserts a new item that is absent from the old
 * list, moves an item forward from later in the list, or overwrites. Membership is checked against
 * sets taken before any edit.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DynamicData;

namespace Galsanex.ViewModel;

public static class EditDiffExtensions
{
    public static void EditDiff<T>(this IExtendedList<T> currentCollection, IReadOnlyList<T> newCollection)
    {
        EditDiffInternal(currentCollection, newCollection);
    }

    public static void EditDiff<T>(this ObservableCollection<T> currentCollection, IReadOnlyList<T> newCollection)
    {
        EditDiffInternal(currentCollection, newCollection);
    }

    private static void EditDiffInternal<T>(this IList<T> currentCollection, IReadOnlyList<T> newCollection)
    {
        // These sets are taken before any edit and are never rebuilt, so oldItems still describes
        // the list as it was passed in after the inserts below.
        var newItems = newCollection.ToHashSet();
        var oldItems = currentCollection.ToHashSet();
        // The loop bound is set up front and raised when the current list grows; as it shrinks,
        // steps below adjust the index or break early.
        var max = Math.Max(newCollection.Count, currentCollection.Count);
        for (var index = 0; index < max; index++)
        {
            var newItemExists = false;
            T? newItem = default;
            if (newCollection.Count > index)
            {
                newItem = newCollection[index];
                newItemExists = true;
            }

            T? currentItem = default;
            var currentItemExists = false;
            if (currentCollection.Count > index)
            {
                currentItem = currentCollection[index];
                currentItemExists = true;
            }

            if (currentItemExists && newItemExists && Equals(currentItem, newItem))
            {
                continue;
            }

            if (currentItemExists)
            {
                if (!newItems.Contains(currentItem!))
                {
                    currentCollection.Remove(currentItem!);
                    // Trace: with current [A,B,C] and new [A,C], at index 1 B is removed and the
                    // index steps back. C, now at index 1, is compared again and kept.
                    if (newItemExists || (index + 1) != max)
                    {
                        // step back because we removed an element
                        index--;
                    }

                    continue;
                }

                if (newItemExists && !oldItems.Contains(newItem!))
                {
                    currentCollection.Insert(index, newItem!);
                    max = Math.Max(newCollection.Count, currentCollection.Count);
                    continue;
                }

                if (newItem == null)
                {
                    continue;
                }

                // Trace: with current [A,B] and new [B,A], at index 0 B is found at index 1 and
                // moved to 0, giving [B,A] without any removal.
                if (oldItems.Contains(newItem) && currentCollection.Count > (index + 1))
                {
                    var oldIndex = currentCollection.IndexOf(newItem);
                    if (oldIndex > index)
                    {
                        if (currentCollection is IExtendedList<T> extList)
                        {
                            extList.Move(currentCollection.IndexOf(newItem), index);
                        }
                        else if (currentCollection is ObservableCollection<T> observableList)
                        {
                            observableList.Move(currentCollection.IndexOf(newItem), index);
                        }
                        else
                        {
                            // Only the two collection types taken by the public overloads can move
                            // items.
                            throw new InvalidOperationException();
                        }

                        continue;
                    }
                }

                // Reached when the new item is already in the list but can't be moved forward, so
                // it replaces the item at this index.
                currentCollection[index] = newItem;
            }
            else if (newItem == null)
            {
                if (currentCollection.Count <= index)
                {
                    break;
                }

                currentCollection.RemoveAt(index);
            }
            else if (newItemExists)
            {
                // The current list is shorter than the new one here, so the remaining new items
                // are appended in their order.
                currentCollection.Add(newItem);
            }
        }
    }
}
