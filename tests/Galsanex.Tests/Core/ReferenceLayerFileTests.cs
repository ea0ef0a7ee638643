/*
 * Covers three reference-layer helpers. The first is the sync-state file saved beside a layer. The
 * second is GeoPdfWriter turning a plain image into a PDF that GeoPdfDetector recognises. The
 * third is the size limit and weight class chosen from a file's name and size.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DorneBex.Core.IO;
using Galsanex.Services;
using Galsanex.Services.Georeferencing;
using Galsanex.Services.Pdf;
using Galsanex.Storage;
using Galsanex.ViewModel.Map;
using SkiaSharp;
using Xunit;

namespace Galsanex.Tests.Core;

/// <summary>
/// Reference layer files on the device: the hidden per-layer sync-state file, the image-to-GeoPDF
/// conversion offered before an upload, and the upload limits and weights.
/// </summary>
public sealed class ReferenceLayerFileTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh folder that Dispose
    /// removes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("reflayer_test_").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task SyncStateIsKeptInAHiddenFileBesideTheLayerAndNoneRemovesIt()
    {
        // The salt is static, so it holds for every later caller, and it shows up in the state
        // file's name.
        ReferenceLayerSyncStateFile.ProjectIdSalt = "p1";
        // The layer file itself is never created; saving and reading the state work without it.
        var layer = new OfflineLayer("roads.mbtiles", new FilePath(Path.Combine(_dir, "roads.mbtiles")), OfflineType.MBTile);

        var saved = await ReferenceLayerSyncStateFile.Save(layer, ReferenceLayerSyncStatus.Upload);

        // The name follows from the assertion: a dot, the layer name without its extension
        // (roads), the salt (p1), then .sync, placed in the layer's own folder.
        Assert.Equal(Path.Combine(_dir, ".roads.p1.sync"), saved.SyncStateFilePath);
        Assert.Equal(ReferenceLayerSyncStatus.Upload, (await ReferenceLayerSyncStateFile.Get(layer)).LayerSyncStatus);
        // Saving None deletes the file rather than writing None into it.
        await saved.Save(ReferenceLayerSyncStatus.None);
        Assert.False(File.Exists(saved.SyncStateFilePath));
        Assert.Equal(ReferenceLayerSyncStatus.None, (await ReferenceLayerSyncStateFile.Get(layer)).LayerSyncStatus);

        // A file that holds no known status reads as None.
        await File.WriteAllTextAsync(saved.SyncStateFilePath, "garbage");
        Assert.Equal(ReferenceLayerSyncStatus.None, (await ReferenceLayerSyncStateFile.Get(layer)).LayerSyncStatus);
    }

    [Fact]
    public async Task ConvertedImageIsAGeospatialPdfAndAnUnreadableImageIsRefused()
    {
        var image = Path.Combine(_dir, "plan.png");
        using (var bitmap = new SKBitmap(20, 10))
        using (var data = bitmap.Encode(SKEncodedImageFormat.Png, 100))
        using (var file = File.Create(image))
        {
            data.SaveTo(file);
        }

        var pdf = new FilePath(Path.Combine(_dir, "plan.pdf"));
        Assert.True(await GeoPdfWriter.WriteImageAsync(new FilePath(image), new GeographicExtent(44.9, 10.0, 45.0, 10.2), pdf));
        Assert.True(await GeoPdfDetector.IsGeospatialPdfAsync(pdf));
        // The extent (44.9, 10.0, 45.0, 10.2) comes out as four corner pairs: (first, second),
        // (third, second), (third, fourth), (first, fourth). The value 10.0 is written as 10.
        Assert.Contains("/GPTS [44.9 10 45 10 45 10.2 44.9 10.2]", await File.ReadAllTextAsync(pdf.FullPath));

        var broken = Path.Combine(_dir, "broken.png");
        await File.WriteAllTextAsync(broken, "not an image");
        // A file that does not decode as an image gives false instead of an exception.
        Assert.False(await GeoPdfWriter.WriteImageAsync(new FilePath(broken), new GeographicExtent(0, 0, 1, 1), new FilePath(Path.Combine(_dir, "broken.pdf"))));
    }

    [Fact]
    public void UploadLimitsAndWeightsDependOnTheKindAndSizeOfTheFile()
    {
        string? error = null;
        // The same 600 MiB size is refused as a .tif with an error message but accepted as
        // .mbtiles, so the limit depends on the file kind.
        Assert.False(ValidationHelper.ReferenceLayerWithinLimits(600L * 1024 * 1024, "aerial.tif", ref error));
        Assert.NotNull(error);
        Assert.True(ValidationHelper.ReferenceLayerWithinLimits(600L * 1024 * 1024, "parcels.mbtiles", ref error));

        // No size is passed; the name alone marks a project package.
        Assert.Equal(LayerWeight.ProjectPackage, ReferenceLayerHelpers.ComputeLayerWeight("0123456789abcdef.zip.tmp"));
        Assert.Equal(LayerWeight.SingleFile, ReferenceLayerHelpers.ComputeLayerWeight("aerial.tif", 200L * 1024 * 1024));
        // Between 1 KiB and 200 MiB, a .tif moves from Light to SingleFile.
        Assert.Equal(LayerWeight.Light, ReferenceLayerHelpers.ComputeLayerWeight("aerial.tif", 1024));
    }
}
