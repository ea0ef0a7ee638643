/*
 * Chains several position filters, runs each position through them in order and stops at the first
 * rejection. A position is accepted only when no filter rejects it, and disposal is passed on to
 * each filter that implements IDisposable.
 */
using System;
using System.Collections.Generic;
using GARRINIX.Positioning;

namespace Galsanex;

public class CompositeGnssPositionFilter : IGnssPositionFilter, IDisposable
{
    private readonly IReadOnlyList<IGnssPositionFilter> _filters;

    public CompositeGnssPositionFilter(params IGnssPositionFilter[] filters)
    {
        // A null array becomes empty, so every position is accepted.
        _filters = filters ?? Array.Empty<IGnssPositionFilter>();
    }

    public GnssPositionFilterResult Filter(GnssPosition position)
    {
        foreach (var filter in _filters)
        {
            var result = filter.Filter(position);
            if (result.Rejected)
            {
                return result;
            }
        }

        return GnssPositionFilterResult.Accepted;
    }

    public void Dispose()
    {
        foreach (var filter in _filters)
        {
            (filter as IDisposable)?.Dispose();
        }
    }
}
