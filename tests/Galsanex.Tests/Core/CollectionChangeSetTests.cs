using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using DynamicData;
using Xunit;

namespace Galsanex.Tests.Core;

/// <summary>
/// A plain collection's change events replayed as a DynamicData change stream.
/// </summary>
public class CollectionChangeSetTests
{
    [Fact]
    public void A_block_moved_to_a_higher_index_keeps_the_source_order()
    {
        var source = new EventSource();
        using var mirror = NotifyCollectionChangedExtensions.ToObservableChangeSet<string>(source).AsObservableList();

        source.Raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, new List<string> { "a", "b", "c", "d", "e" }, 0));
        // "a" and "b" move behind "d": the source now reads c, d, a, b, e.
        source.Raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Move, new List<string> { "a", "b" }, 2, 0));

        Assert.Equal(new[] { "c", "d", "a", "b", "e" }, mirror.Items);
    }

    private sealed class EventSource : INotifyCollectionChanged
    {
        public event NotifyCollectionChangedEventHandler? CollectionChanged;

        public void Raise(NotifyCollectionChangedEventArgs e) => CollectionChanged?.Invoke(this, e);
    }
}
