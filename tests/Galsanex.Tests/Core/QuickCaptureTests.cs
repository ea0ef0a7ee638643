/*
 * Checks RecordType's quick-capture verdict in two ways: synchronously against a given list of
 * record-type traits, and asynchronously against the traits stored in a DataStorage, optionally
 * with an origin record. The cases show that a required field counts as filled when it has a
 * default value or links to the origin's record type.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DorneBex.DataSync.Model;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitValueTypes;
using Galsanex.Tests.Storage;
using Xunit;

namespace Galsanex.Tests.Core;

/// <summary>
/// Whether a record type can be captured in one tap: a point location and no required field left
/// for the user to fill.
/// </summary>
public class QuickCaptureTests
{
    /// <summary>
    /// One shared instance marks every required trait; the tests only read it.
    /// </summary>
    private static readonly RecordTypeTraitMetaData Required = new() { Required = true };

    [Fact]
    public void A_required_field_blocks_quick_capture_unless_it_fills_itself()
    {
        var tree = new RecordType("Tree", 3, "#00FF00");
        var location = new RecordTypeTrait(tree, new Trait("Location", DataType.GeoSpatial, (int)GeoSpatialValueTypes.Point));
        var species = new RecordTypeTrait(tree, new Trait("Species", DataType.String)) { MetaData = Required };
        // Required at the record-type level, but its Trait carries a default of 10, which is what
        // lets it fill itself.
        var height = new RecordTypeTrait(tree, new Trait("Height", DataType.Number)
        {
            MetaData = new TraitMetaData { DefaultValue = new DefaultValueMetaData { DefaultValue = "10" } },
        }) { MetaData = Required };

        Assert.Equal(QuickCaptureBlockReason.RequiredFields, tree.GetQuickCaptureBlockReason(new[] { location, species }));
        Assert.Equal(QuickCaptureBlockReason.None, tree.GetQuickCaptureBlockReason(new[] { location, height }));
        // Height's required field is satisfied, so the missing point trait alone decides this
        // case.
        Assert.Equal(QuickCaptureBlockReason.NoPointGeometry, tree.GetQuickCaptureBlockReason(new[] { height }));
    }

    [Fact]
    public async Task A_required_link_to_the_origin_record_type_is_filled_from_the_origin()
    {
        using var temp = new TempProject();
        using var storage = new DataStorage(temp.Logger);
        await storage.Create(temp.Info(), temp.User);
        var site = new RecordType("Site", 1, "#0000FF");
        var tree = new RecordType("Tree", 3, "#00FF00");
        var location = new Trait("Location", DataType.GeoSpatial, (int)GeoSpatialValueTypes.Point);
        var siteLink = new Trait("Site", DataType.Link);
        await storage.Insert(site);
        await storage.Insert(tree);
        await storage.Insert(location);
        await storage.Insert(siteLink);
        await storage.Insert(new RecordTypeTrait(tree, location));
        // A required link whose related record type is Site, the origin's type below.
        await storage.Insert(new RecordTypeTrait(tree, siteLink) { RelatedRecordTypeId = site.Id, MetaData = Required });

        // The origin carries no trait values; being a Site record is enough here to fill the
        // required link.
        var origin = new Galsanex.Storage.Model.Record("Site 1", site, new Dictionary<RecordTypeTrait, TraitDataBase>());

        Assert.Equal(QuickCaptureBlockReason.RequiredFields, await tree.GetQuickCaptureBlockReasonAsync(storage));
        Assert.Equal(QuickCaptureBlockReason.None, await tree.GetQuickCaptureBlockReasonAsync(storage, origin));
        storage.Close();
    }
}
