using System.Collections;
using System.Collections.Generic;
using Mvvm.Core;
using Galsanex.Storage.Model;

namespace Galsanex.Model;

/// <summary>
/// Allows a group of GalsanexData objects be embedded in a stored galsanex object
/// </summary>
public class ReservedObjectContainer : IEnumerable<GalsanexData>
{
    private IList<GalsanexData>? _dataObjects;

    /// <summary>
    /// The embeded galsanex data objects in this container
    /// </summary>
    public IList<GalsanexData> DataObjects => _dataObjects ??= new List<GalsanexData>();

    public IEnumerator<GalsanexData> GetEnumerator()
    {
        return DataObjects.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}
