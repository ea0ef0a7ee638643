/*
 * Value type that pairs an item with a geographic bounding box. Equality requires both the item
 * and the box to match, but the hash uses only the box.
 */
using System;
using System.Collections.Generic;

namespace Galsanex.ViewModel;

public struct QuadItem<T> : IQuadItem
{
    public QuadItem(T item, Galsanex.ViewModel.Map.GeographicBoundingBox box)
    {
        this.Box = box;
        this.Item = item;
    }

    public T Item { get; }
    public Galsanex.ViewModel.Map.GeographicBoundingBox Box { get; }

    public bool Equals(QuadItem<T> other)
    {
        return EqualityComparer<T>.Default.Equals(Item, other.Item) && Box.Equals(other.Box);
    }

    public override bool Equals(object obj)
    {
        return obj is QuadItem<T> other && Equals(other);
    }

    public override int GetHashCode()
    {
        // Equal items share a hash. Different items with the same box also collide, which is
        // allowed.
        return Box.GetHashCode();
    }
}
