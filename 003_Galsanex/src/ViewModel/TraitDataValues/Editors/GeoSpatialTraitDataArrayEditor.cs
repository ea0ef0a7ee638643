/*
 * Manages a list of geospatial values. Each item's editor is created through
 * GeoSpatialTraitDataEditor.CreateArrayValue, and the list is summarized as a count of geometries
 * rather than as per-value display entries. A multi-spatial trait with no value is hidden from
 * data entry, because this editor offers no way to add items.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Microsoft.Extensions.Logging;
using Galsanex.Models;
using RecordValueEditor = Galsanex.ViewModel.RecordValueEditor;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

public class GeoSpatialTraitDataArrayEditor
    : TraitDataArrayEditor<MutableGeospatialTraitData, GeoSpatialTraitData, GeospatialValue>
{
    #region Object Model

    public GeoSpatialTraitDataArrayEditor(IRecordValueEditor host, MutableGeospatialTraitData traitData)
        : base(host, traitData)
    {
        // Only an empty MultiSpatial field is hidden. Existing values stay visible.
        if (host.Trait.ValueType is TraitValueType.MultiSpatial && traitData.Value == null)
        {
            //Read only, can't be added to via the UI
            if (host is RecordValueEditor recordValueEditor && recordValueEditor.SupportsDataEntry)
            {
                Logger.LogDebug("Hiding read-only multi geometry field so that it can't be edited");
                recordValueEditor.IsVisible = false;
            }
        }
    }

    #endregion

    #region Public Properties

    /// <summary>
    /// No blank item editor is offered.
    /// </summary>
    public override bool HasDefaultEmptyEditor
        => false;

    /// <summary>
    /// Items are not listed individually. DisplayValue carries the summary instead.
    /// </summary>
    public override ReadOnlyObservableCollection<TraitDataDisplayValue> DisplayValues
        => null;

    #endregion

    #region Methods

    protected override TraitDataArrayItemEditor<MutableGeospatialTraitData, GeoSpatialTraitData, GeospatialValue>
        CreateEditor(GeospatialValue value, bool isNew)
    {
        // The isNew flag is not used: new and existing values get the same editor.
        return GeoSpatialTraitDataEditor.CreateArrayValue(this, value);
    }

    protected override void InvalidateDisplayValue()
    {
        // With no items DisplayValue is cleared.
        if (ValuesSource.Items is { } items && items.Any())
        {
            int count = ValuesSource.Items.Count();
            // One item gives "1 geometry" and three give "3 geometries".
            DisplayValue = $"{count} geometr{(count > 1 ? "ies" : "y")}";
        }
        else
        {
            DisplayValue = null;
        }
    }

    #endregion
}
