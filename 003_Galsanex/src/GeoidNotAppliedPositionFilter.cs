using System;
using Galsanex.Services;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using GARRINIX.Positioning;

namespace Galsanex;

public class GeoidNotAppliedPositionFilter : IGnssPositionFilter
{
    private readonly IProjectManager _projectManager;

    public GeoidNotAppliedPositionFilter(IProjectManager projectManager)
    {
        _projectManager = projectManager;
    }

    public GnssPositionFilterResult Filter(GnssPosition position)
    {
        var storage = _projectManager?.ActiveStorage;
        
        // Only a local vertical datum requires the geoid check; no active project accepts
        // everything.
        if (storage == null || storage.ProjectVerticalDatum != VerticalDatum.Local)
        {
            return GnssPositionFilterResult.Accepted;
        }

        var geoidModel = storage.ProjectGeoidModel;
        // Without an identified geoid model there is nothing to require, so positions pass.
        if (geoidModel == null || string.IsNullOrEmpty(geoidModel.Id))
        {
            return GnssPositionFilterResult.Accepted;
        }

        // A match needs a non-empty Name compared case-insensitively with the receiver's
        // model name; a null position, or a model with only an Id, always falls through to
        // rejection.
        if (position != null && 
            !string.IsNullOrEmpty(geoidModel.Name) &&
            string.Equals(position.GeoidModelName, geoidModel.Name, StringComparison.OrdinalIgnoreCase))
        {
            return GnssPositionFilterResult.Accepted;
        }

        // The warning names the model by Name, falling back to Id, which the earlier check
        // guarantees is non-empty.
        var geoidModelName = string.IsNullOrEmpty(geoidModel.Name) 
            ? geoidModel.Id 
            : geoidModel.Name;
        
        var message = string.Format(
            Properties.StringResources.VerticalDatum_GeoidNotAppliedWarningFormat,
            geoidModelName);

        return GnssPositionFilterResult.Reject(message);
    }
}
