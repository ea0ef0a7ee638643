using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.MetaData;
using GARRINIX.Devices;
using GARRINIX.Geometry; using Galsanex.Data;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.ViewModel.Filtering;
using Galsanex.ViewModel.Map; using Galsanex;

namespace Galsanex.ViewModel.Workspaces;

public class EditableWorkspaceMap : EditableMapViewModel
{
    /// <summary>
    /// Cleared on dispose, so it is null after disposal.
    /// </summary>
    public IWorkspaceHost Host { get; private set; }
    public EditableWorkspaceMap(IWorkspaceHost host, 
        IMapLayerService layers, 
        IGeoLocator geolocator, 
        IProjectStorage storage,
        IApplication app,
        IAppSettings settings,
        IGeometryMeasurements measure,
        ILoggerFactory loggerFactory)
        : base(layers, geolocator, storage, app, settings, measure, loggerFactory, host, false)
    {
        // The map shares the host's view context.
        Host = host;
        ViewContext = host.ViewContext;
    }
    
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        Host = null;
    }
    
    /// <summary>
    /// Skips the base viewport filter only when all three conditions hold: the search is limited to
    /// the viewport, no viewport filter is applied yet, and the map tab is not the current
    /// workspace. In every other case the base filter runs.
    /// </summary>
    protected override void ApplyViewportFilterIfNecessary(PreviewSearchArgs e)
    {
        // If we're showing all records, we don't filter the spatial search by the map bounds,
        // but we do show the currently-visible area. So we need to filter the data view by the
        // map bounds so that they aren't out of sync.
        // Some nuance here: if we're showing all data, we leave the viewport filter as active,
        // otherwise if the current workspace is another workspace (visible in a dialog over the map),
        // the visible data wouldn't match the search results. This will run the viewport filter twice:
        // once for this search action, and presumably once for the actual map search as soon as it's exited.
        // We need this so that if we switch to Map with "In View" selected, and the user then turns off
        // "In View", the workspace isn't left with only an "In view" filtered list.
        
        if (IsViewportLimited
            && SearchViewModel.FilterOptions.AdditionalAppliedFilter?.OfType<ViewportFilterOption>().Any() != true
            && Host!.CurrentWorkspace.Type != WorkspaceType.Map)
        {
            Logger.LogDebug("Skipping viewport filter because map tab is not selected");
            return;
        }

        base.ApplyViewportFilterIfNecessary(e);
    }
}
