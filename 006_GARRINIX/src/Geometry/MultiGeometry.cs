/*
 * Groups a sequence of geometries under one IGeometry reporting MultiGeometry; the sequence is
 * kept as passed, and both WKT and WKB conversion throw NotSupportedException.
 */
using System;
using System.Collections.Generic;

namespace GARRINIX.Geometry
{
    public class MultiGeometry : IGeometry
    {
	    public IEnumerable<IGeometry> Geometries { get; }

	    public GeometryType GeometryType => GeometryType.MultiGeometry;

	    public MultiGeometry(IEnumerable<IGeometry> geometries)
	    {
		    Geometries = geometries;
	    }

	    public string ToWKt()
	    {
		    throw new NotSupportedException();
	    }

	    public byte[] ToWkb()
	    {
		    throw new NotSupportedException();
	    }
    }
}
