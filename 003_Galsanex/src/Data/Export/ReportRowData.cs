/*
 * Builds one report row for a record and gathers the images held in that record's attachment
 * traits. Row formatting comes from the base row class. This subclass only adds an optional WKT
 * converter for geospatial values and pins the Date column to the record's own date. Image
 * gathering goes through the record's data and picks out the attachment traits. For each trait it
 * asks the attachment manager, resolved from the application's container, for every stored value,
 * and falls back to the thumbnail when the trait's only value can't be fetched at full size.
 */
using Galsanex.Model;
using Galsanex.ViewModel;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using DorneBex.Gis; using Galsanex.ViewModel;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Galsanex.Data.Export;

public class ReportRowData : RecordRowData
{
    /// <summary>
    /// Null when the two-argument constructor is used; GetWktValue then uses the base formatting.
    /// </summary>
    private Func<GeoSpatialTraitData, string>? _wktConverter;

    public ReportRowData(RecordViewModel record, IReadOnlyList<RecordDataColumnHeader> tableHeader) : base(record, tableHeader)
    {
    }

    public ReportRowData(RecordViewModel record, IReadOnlyList<RecordDataColumnHeader> tableHeader, Func<GeoSpatialTraitData, string> wktConverter) : base(record, tableHeader)
    {
        _wktConverter = wktConverter;
    }

    /// <summary>
    /// An export's Date column is the record-date field, whose value is the record's date whatever
    /// the report is sorted by.
    /// </summary>
    protected override DateTime? DateColumnValue => RowKey.Date.LocalDateTime;

    /// <summary>
    /// Loads the record's data on every call and returns the images from all its attachment traits
    /// in data order. A trait whose fetch throws adds nothing, and the call still succeeds.
    /// </summary>
    public async Task<IList<(byte[] imageData, string fileName)>> FetchImages()
    {
        Record record = RowKey;
        return await FetchImages(record, await RowKey.FetchRecordData(), Storage.App);
    }

    /// <summary>
    /// The filter is lazy, so it runs each time the result is enumerated, but the data is fetched
    /// only once per call.
    /// </summary>
    public async Task<IEnumerable<AttachmentTraitData>> FetchAttachmentTraits()
    {
        IReadOnlyList<RecordData> recordDatas = await RowKey.FetchRecordData();
        return recordDatas.Select(t => t.TraitData).OfType<AttachmentTraitData>();
    }

    private static async Task<IList<(byte[] imageData, string fileName)>> FetchImages(Record record, IEnumerable<RecordData> traitDatas, IApplication app)
    {
        List<(byte[] imageData, string fileName)> images = new List<(byte[] imageData, string fileName)>();

        foreach (RecordData recordData in traitDatas)
        {
            if (recordData.TraitData is AttachmentTraitData attachmentTraitData)
            {
                await FetchAttachmentImages(images, attachmentTraitData, record, app);
            }
        }

        return images;
    }

    protected override string GetWktValue(GeoSpatialTraitData geoTraitData)
    {
        if (_wktConverter != null)
        {
            return _wktConverter(geoTraitData);
        }

        return base.GetWktValue(geoTraitData);
    }

    /// <summary>
    /// Resolves the manager and logger from the container on every call. A null result for a trait
    /// leaves the list unchanged.
    /// </summary>
    protected internal static async Task FetchAttachmentImages(List<(byte[] imageData, string fileName)> images, AttachmentTraitData traitData, Record record, IApplication app)
    {
        IAppServiceContainer ioc = app.Ioc;
        IAttachmentManager attachmentManager = ioc.Get<IAttachmentManager>();

        var imagesList = await FetchAttachmentImages(traitData, attachmentManager, app.Ioc.Get<ILogger>());
        if (imagesList != null)
        {
            images.AddRange(imagesList);
        }
    }

    /// <summary>
    /// Returns null when the trait's value type isn't 0, and also when any exception escapes a
    /// per-index fetch. In the second case, images already gathered for earlier indexes are dropped
    /// too.
    /// </summary>
    public static async Task<List<(byte[] imageData, string fileName)>?> FetchAttachmentImages(AttachmentTraitData traitData, IAttachmentManager attachmentManager, ILogger logger)
    {
        try
        {
            if (traitData.Trait.ValueType == 0)
            {
                List<(byte[] imageData, string fileName)> images = new List<(byte[] imageData, string fileName)>();

                for (var index = 0; index < traitData.ValuesCount; index++)
                {
                    if (traitData.Value?.Thumbnail == null)
                    {
                        continue;
                    }

                    (byte[] smallDate, string smallFileName) thumbnail = await FetchAttachmentImage(traitData, attachmentManager, logger, index);
                    // FetchAttachmentImage returns default, a pair of nulls, when it has nothing
                    // to give, and those pairs are skipped here. A pair with only one of the two
                    // set is still kept.
                    if (thumbnail.smallDate != null || thumbnail.smallFileName != null)
                    {
                        images.Add(thumbnail);
                    }
                }

                return images;
            }

            return null;
        }
        catch (Exception ex)
        {
            logger.LogWarning($"Failed to fetch images for {traitData.Id} {traitData.DisplayText}");
            logger.LogError(ex, ex.Message);
        }

        return null;
    }

    /// <summary>
    /// Only an ArgumentException from the manager is handled here. Any other exception reaches the
    /// caller, which logs it and gives up on the whole trait.
    /// </summary>
    public static async Task<(byte[] imageData, string fileName)> FetchAttachmentImage(AttachmentTraitData traitData, IAttachmentManager attachmentManager, ILogger logger, int index)
    {
        try
        {
            Attachment attachment = await attachmentManager.Get(traitData, index);
            return (attachment.Data, attachment.DisplayName);
        }
        catch (ArgumentException)
        {
            logger.LogWarning($"Failed to fetch full size attachment {traitData.DisplayText} on {traitData.Id}");

            // The thumbnail fallback is used only when the trait holds exactly one value. With
            // several values the result is default, which the caller drops.
            if (traitData.ValuesCount == 1)
            {
                return (traitData.Value?.Thumbnail, traitData.DisplayText);
            }
        }

        return default;
    }
}
