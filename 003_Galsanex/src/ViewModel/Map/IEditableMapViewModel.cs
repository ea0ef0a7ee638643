/*
 * Map view model that edits screen geometries. It adds, removes and replaces them singly or in
 * batches, keeps an active map feature, automated capture settings and measurements, switches into
 * label editing or mouse editing, and remembers the last edit mode.
 */
using GARRINIX.Geometry; using Galsanex.Data;
using System.Collections.Generic;
using Galsanex.ViewModel.Filtering;

namespace Galsanex.ViewModel.Map;

public interface IEditableMapViewModel : IFilterableMapViewModel
{
    MapFeatureViewModel ActiveMapFeature { get; set; }

    ContextualRecordTypesViewModel ContextualRecordTypes { get; }

    bool ShowAutomatedCaptureSettings { get; set; }

    AutomatedCaptureSettingsViewModel AutomatedCaptureSettings { get; }

    IGeometryMeasurements GeometryMeasurements { get; }

    void LaunchLabelEditMode(ScreenGeometryViewModel source);

    bool CanMouseEdit { get; }

    bool IsMouseEdit { get; set; }

    void AddGeometry(ScreenGeometryViewModel activeGeometry);

    void AddGeometry(IEnumerable<ScreenGeometryViewModel> itemsToAdd);

    /// <summary>
    /// Removing a single geometry returns a bool, while the batch overload returns nothing.
    /// </summary>
    bool RemoveGeometry(ScreenGeometryViewModel vm);

    void RemoveGeometry(IEnumerable<ScreenGeometryViewModel> itemsToRemove);

    void ReplaceGeometry(ScreenGeometryViewModel original, ScreenGeometryViewModel replacement);

    GeometryEditMode LastEditMode { get; }
}
