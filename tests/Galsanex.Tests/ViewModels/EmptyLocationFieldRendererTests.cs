/*
 * Builds a record whose location field holds GeoSpatialTraitData with no value. It wires a project
 * storage whose application container supplies app settings and asks
 * GeoSpatialTraitDataRenderer.Create for a renderer. The result must be a GeoSpatialListRenderer
 * whose ScreenGeometry is null.
 */
using System.Collections.Generic;
using System.Reflection;
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Tests.Data;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.TraitDataValues.Renderers;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static Galsanex.Tests.Core.UserAccessServiceTests;
using Record = Galsanex.Storage.Model.Record;

namespace Galsanex.Tests.ViewModels;

/// <summary>
/// A location field that holds no shapes, as its renderer is asked for the shape to draw.
/// </summary>
public class EmptyLocationFieldRendererTests
{
    [Fact]
    public void A_location_field_with_no_shapes_has_nothing_to_draw()
    {
        var shapes = new Trait("Shapes", DataType.GeoSpatial);
        var field = new RecordTypeTrait(new RecordType("Wells", 3, "#00FF00"), shapes);
        // Both optional values are null, so the field holds no shapes.
        var data = new GeoSpatialTraitData(shapes, null, null);
        var record = new Record("Well 7", field.RecordType, new Dictionary<RecordTypeTrait, TraitDataBase> { [field] = data });
        // The container is created as ExportFormatsTests.Container, and its Services dictionary
        // maps IAppSettings to the settings given below.
        var ioc = DispatchProxy.Create<global::Mvvm.Core.IAppServiceContainer, ExportFormatsTests.Container>();
        ((ExportFormatsTests.Container)(object)ioc).Services = new() { [typeof(IAppSettings)] = Fake<IAppSettings>.Create() };
        var storage = new ProjectStorage(Fake<global::System.IApplication>.Create(new Dictionary<string, object> { ["Ioc"] = ioc }), null!, NullLogger.Instance);

        var renderer = (IGeospatialGeometryRenderer)GeoSpatialTraitDataRenderer.Create(new RecordData<GeoSpatialTraitData>(record, field, data, storage), storage);

        Assert.IsType<GeoSpatialListRenderer>(renderer);
        // With no shapes the renderer yields no geometry at all, rather than an empty one.
        Assert.Null(renderer.ScreenGeometry);
    }
}
