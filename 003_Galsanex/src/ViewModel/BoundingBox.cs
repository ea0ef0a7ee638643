using DorneBex.DataSync.IO; using Galsanex.ViewModel.Map; using Galsanex.Services;

namespace Galsanex.ViewModel;
	/// <summary>
	/// Provides extension methods for GeographicBoundingBox to support geometric operations and insertion into QuadTree structures.
	/// </summary>
	/// <remarks>Use these extension methods to determine spatial relationships between bounding boxes and to
	/// simplify insertion of spatial items into a QuadTree. All methods assume standard geographic coordinate conventions
	/// and may return false if either input is null.</remarks>
	public static class BoundingBoxExtensions
{
	/// <summary>
	/// Determines whether two geographic bounding boxes intersect.
	/// </summary>
	/// <param name="lhs">The first bounding box to compare. Can be null.</param>
	/// <param name="rhs">The second bounding box to compare. Can be null.</param>
	/// <returns>true if the bounding boxes intersect; otherwise, false.</returns>
	public static bool Intersects(this GeographicBoundingBox lhs, GeographicBoundingBox rhs)
	{
		if ( lhs is null || rhs is null )
		{
			return false;
		}

		// The comparisons are strict, so boxes that only touch count as intersecting. For example,
		// lhs.East = 10 and rhs.West = 10 is not "less than", so the result is true.
		return !( lhs.East < rhs.West
				  || rhs.East < lhs.West
				  || lhs.South > rhs.North
				  || rhs.South > lhs.North );
	}

	/// <summary>
	/// Inserts an item associated with a geographic bounding box into a quadtree structure.
	/// </summary>
	/// <typeparam name="T">The type of item to insert into the quadtree.</typeparam>
	/// <param name="tree">The quadtree in which to insert the item.</param>
	/// <param name="item">The item to insert into the quadtree.</param>
	/// <param name="rect">The geographic bounding box that defines the spatial extent associated with the item.</param>
	public static void Insert<T>(this QuadTree<QuadItem<T>> tree, T item, GeographicBoundingBox rect)
	{
		tree.Insert(new QuadItem<T>(item, rect));
	}
}

/// <summary>
/// Quadtree implementation using geographic bounding boxes.
/// </summary>
/// <remarks>This implementation is configured for use with geographic coordinates. A node is subdivided once it
/// would hold more than MaxObjectsPerNode items; items that don't fit entirely inside a child quadrant stay in the parent node.</remarks>
public class QuadTree<T> where T : IQuadItem
{
	/// <summary>
	/// A leaf takes at most two items. Inserting a third item into a full leaf makes it subdivide.
	/// </summary>
	private const int MaxObjectsPerNode = 2;

	/// <summary>
	/// The bounding box for the quadtree node, represented as a latitude longitude rectangle.
	/// </summary>
	public GeographicBoundingBox QuadBox { get; }

	/// <summary>
	/// The child quad tiles for each non-leaf node in the quadtree.
	/// </summary>
	public QuadTree<T> TopLeftChild { get; private set; }

	/// <summary>
	/// The child quad tiles for each non-leaf node in the quadtree.
	/// </summary>
	public QuadTree<T> TopRightChild { get; private set; }

	/// <summary>
	/// The child quad tiles for each non-leaf node in the quadtree.
	/// </summary>
	public QuadTree<T> BottomLeftChild { get; private set; }

	/// <summary>
	/// The child quad tiles for each non-leaf node in the quadtree.
	/// </summary>
	public QuadTree<T> BottomRightChild { get; private set; }

	/// <summary>
	/// Objects stored in this node.
	/// </summary>
	public List<T> Objects { get; private set; }

	public int Count => ObjectCount();

	public QuadTree( GeographicBoundingBox boundingBox )
		: this( boundingBox, true )
	{
	}

	private QuadTree( GeographicBoundingBox boundingBox, bool isRoot )
	{
		QuadBox = boundingBox;
	}

	/// <summary>
	/// A null results list makes this a no-op. When rect covers this whole node, every item below
	/// it is added without a per-item test. Otherwise only this node's own items that overlap rect
	/// are added, and then the children are searched.
	/// </summary>
	protected void GetObjects( GeographicBoundingBox rect, ref List<T> results )
	{
		if ( results is not null )
		{
			if ( rect.Contains( QuadBox ) )
			{
				GetAllItems( ref results );
				return;
			}

			if ( rect.Intersects( QuadBox ) )
			{
				if ( Objects is not null )
				{
					for ( int i = 0; i < Objects.Count; i++ )
					{
						if ( rect.Intersects( Objects[i].Box ) )
						{
							results.Add( Objects[i] );
						}
					}
				}

				// Subdivide creates all four children together, and Clear and Delete drop them
				// together, so checking TopLeftChild alone is enough to know whether there are
				// children.
				if ( TopLeftChild is not null )
				{
					TopLeftChild.GetObjects( rect, ref results );
					TopRightChild.GetObjects( rect, ref results );
					BottomLeftChild.GetObjects( rect, ref results );
					BottomRightChild.GetObjects( rect, ref results );
				}
			}
		}
	}

	protected void GetAllItems( ref List<T> results )
	{
		if ( Objects is not null )
		{
			results.AddRange( Objects );
		}

		if ( TopLeftChild is not null )
		{
			TopLeftChild.GetAllItems( ref results );
			TopRightChild.GetAllItems( ref results );
			BottomLeftChild.GetAllItems( ref results );
			BottomRightChild.GetAllItems( ref results );
		}
	}

	#region Methods used for tree management

	/// <summary>
	/// Adds an item to this node's list of objects, creating the list if needed.
	/// </summary>
	/// <param name="item"></param>
	private void Add( T item )
	{
		if ( Objects == null )
		{
			Objects = new List<T>();
		}

		Objects.Add( item );
	}


	/// <summary>
	/// Removes the item from this node's own list of objects if it is there.
	/// </summary>
	private void Remove( T item )
	{
		if ( Objects != null && Objects.Contains( item ) )
		{
			Objects.Remove( item );
		}
	}

	private int ObjectCount()
	{
		int count = 0;

		if ( Objects != null )
		{
			count += Objects.Count;
		}

		if ( TopLeftChild != null )
		{
			count += TopLeftChild.ObjectCount();
			count += TopRightChild.ObjectCount();
			count += BottomLeftChild.ObjectCount();
			count += BottomRightChild.ObjectCount();
		}

		return count;
	}

	/// <summary>
	/// Subdivides the Quadrant into four quadrants and assigns the children to the quadrant.
	/// </summary>
	private void Subdivide()
	{
		// The split point is the midpoint of the node's box. For example, West = -10 and Width =
		// 20 give x = 0. As used here, the box arguments run south, west, north, east.
		var subDivideCenter = ( x: QuadBox.Width / 2, y: QuadBox.Height / 2 );
		( double x, double y ) subDivideAbsCenter = ( x: QuadBox.West + subDivideCenter.x, y: QuadBox.South + subDivideCenter.y );

		TopLeftChild = new QuadTree<T>(
			new GeographicBoundingBox(
				subDivideAbsCenter.y,
				QuadBox.West,
				QuadBox.North,
				subDivideAbsCenter.x ), false );

		TopRightChild = new QuadTree<T>(
			new GeographicBoundingBox(
				subDivideAbsCenter.y,
				subDivideAbsCenter.x,
				QuadBox.North,
				QuadBox.East ), false );

		BottomLeftChild = new QuadTree<T>(
			new GeographicBoundingBox(
				QuadBox.South,
				QuadBox.West,
				subDivideAbsCenter.y,
				subDivideAbsCenter.x ), false );

		BottomRightChild = new QuadTree<T>(
			new GeographicBoundingBox(
				QuadBox.South,
				subDivideAbsCenter.x,
				subDivideAbsCenter.y,
				QuadBox.East ),
			false );

		//loop through the current root object, and insert the items back into the tree. The structure will redesignate the items.
		for ( int i = 0; i < Objects.Count; i++ )
		{
			// Items that fit entirely inside one child move down. Items that straddle a split line
			// stay in this node.
			var destinationTree = GetDestinationTree( Objects[i] );

			if ( destinationTree != this )
			{
				// The item is inserted into the child before it is removed here. The new child has
				// no list yet, so it simply stores the item.
				destinationTree.Insert( Objects[i] );
				Remove( Objects[i] );
				// Remove shifts the later items down one place, so the same index is checked
				// again.
				i--;
			}
		}
	}

	/// <summary>
	///  Finds the child quadrant that fully contains the item, or this node if none does.
	/// </summary>
	/// <param name="item"></param>
	/// <returns></returns>
	private QuadTree<T> GetDestinationTree( T item )
	{
		var retVal = this;

		// Children are tested in a fixed order, and the first child whose box contains the item
		// wins.
		if ( TopLeftChild.QuadBox.Contains( item.Box ) )
		{
			retVal = TopLeftChild;
		}
		else if ( TopRightChild.QuadBox.Contains( item.Box ) )
		{
			retVal = TopRightChild;
		}
		else if ( BottomLeftChild.QuadBox.Contains( item.Box ) )
		{
			retVal = BottomLeftChild;
		}
		else if ( BottomRightChild.QuadBox.Contains( item.Box ) )
		{
			retVal = BottomRightChild;
		}

		return retVal;
	}

	#endregion

	#region Public methods

	public void Clear()
	{
		if ( TopLeftChild != null )
		{
			TopLeftChild.Clear();
			TopRightChild.Clear();
			BottomLeftChild.Clear();
			BottomRightChild.Clear();
		}

		if ( Objects != null )
		{
			Objects.Clear();
			Objects = null;
		}

		TopLeftChild = null;
		TopRightChild = null;
		BottomLeftChild = null;
		BottomRightChild = null;
	}

	/// <summary>
	/// Deletes an item from the tree.
	/// </summary>
	public void Delete( T item )
	{
		bool removed = false;

		if ( Objects != null && Objects.Contains( item ) )
		{
			Remove( item );
			removed = true;
		}

		// The descent into the children happens only when the item was not found in this node's
		// own list.
		if ( TopLeftChild != null && !removed )
		{
			TopLeftChild.Delete( item );
			TopRightChild.Delete( item );
			BottomLeftChild.Delete( item );
			BottomRightChild.Delete( item );
		}

		// Count includes grandchildren. The four children are dropped only when the whole subtree
		// under them is empty, which turns this node back into a leaf.
		if ( TopLeftChild != null && TopLeftChild.Count == 0 && TopRightChild.Count == 0 && BottomLeftChild.Count == 0 && BottomRightChild.Count == 0 )
		{
			TopLeftChild = null;
			TopRightChild = null;
			BottomLeftChild = null;
			BottomRightChild = null;
		}
	}

	/// <summary>
	/// Adds an item to the qtree.
	/// </summary>
	/// <param name="item"></param>
	public void Insert( T item )
	{
		//This node doesn't contain the item.
		if ( !QuadBox.Intersects( item.Box ) )
		{
			return;
		}

		//This node has no objects yet, or it is a leaf that doesn't need to subdivide.
		if ( Objects == null || ( TopLeftChild == null && ( Objects.Count + 1 ) <= MaxObjectsPerNode ) )
		{
			this.Add( item );
			return;
		}

		//This node is full, so we need to subdivide if we haven't already done so.
		if ( TopLeftChild == null )
		{
			Subdivide();
		}

		//Determine which quadrant fits best for the item.

		var destinationTree = this.GetDestinationTree( item );

		if ( destinationTree == this )
		{
			Add( item );
			return;
		}

		// The child repeats the same rules, so the item can move several levels down.
		destinationTree.Insert( item );
	}

	public List<T> GetIntersectingItems( GeographicBoundingBox rect )
	{
		var retVal = new List<T>();

		// The list is never null here, so GetObjects always searches.
		GetObjects( rect, ref retVal );

		return retVal;
	}

	public List<T> GetAllItems()
	{
		var retVal = new List<T>();

		GetAllItems( ref retVal );

		return retVal;
	}
	#endregion
}
