/*
 * Builds report summary rows for one Record as a list of trait data renderers. GetSummaryData
 * turns the configured (type, id) field tuples into column headers, then hands them to
 * GetSummaryTraitData, which fetches the record's data, matches each header to a value by trait ID
 * and renders it, descending into linked subsection records when IncludeSubsectionData is set. The
 * units and unit preference from the constructor are passed to every header it builds. Equality
 * and hashing depend only on the wrapped Source record.
 */
using DorneBex.Core.Units;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using DorneBex.Gis.Units;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.TraitDataValues.Renderers;

namespace Galsanex.Data.Export;

public class ReportSummaryData(
    Record source,
    IProjectStorage storage,
    UnitSystem units,
    UnitPreference unitPreference,
    (RecordColumnHeaderType type, string id)[] includedRecordDetails,
    string name = null)
    : IReportSummaryData, IEquatable<ReportSummaryData>
{
    public bool IncludeSubsectionData { get; set; }

    public IProjectStorage Storage { get; } = storage;

    /// <summary>
    /// Two instances are equal whenever their Source records are equal, even if Name, the included
    /// fields or IncludeSubsectionData differ.
    /// </summary>
    public bool Equals(ReportSummaryData other)
    {
        if (other == null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return Equals(Source, other.Source);
    }

    public Record Source { get; } = source;

    /// <summary>
    /// Uses the source record's name when no explicit name is passed.
    /// </summary>
    public string Name { get; set; } = name ?? source.Name;

    /// <summary>
    /// If you specify the include metadata param as true, the metadata
    /// headers that are normally excluded will be retrieved as part of the
    /// summary data. This is convenient if you want to retrieve pre-defined headers
    /// that do include metadata such as updated-by data.
    /// </summary>
    public async Task<IList<ITraitDataRenderer>> GetSummaryData(bool includeMetadata = false)
    {
        List<RecordDataColumnHeader> includedHeaders = new();
        if (includedRecordDetails is { Length: > 0 })
        {
            foreach (var field in includedRecordDetails)
            {
                var header = await RecordDataColumnHeader.CreateFromString(field, Storage, units, unitPreference);
                // The header is built before this check, but ExplodedTrait fields are dropped from
                // the list unless includeMetadata is true.
                if (!includeMetadata && field.type == RecordColumnHeaderType.ExplodedTrait)
                {
                    continue;
                }

                // A field whose header or key could not be resolved is logged and left out instead
                // of failing the whole summary.
                if (header?.Key != null)
                {
                    includedHeaders.Add(header);
                }
                else
                {
                    Storage.Logger.LogWarning($"Failed to determine trait ID for {field.type}:{field.id}");
                }
            }
        }

        var data = await GetSummaryTraitData(Source, includedHeaders.ToArray(), Storage, IncludeSubsectionData);

        // When fields were requested but none produced a value, the result is null. With no
        // requested fields, an empty list is returned instead. For example, two requested fields
        // that both render blank give null.
        if (includedRecordDetails is { Length: > 0 } && data is { Count: 0 })
        {
            return null;
        }

        return data;
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        // Requires the exact same runtime type, so a derived instance never equals a base one.
        if (obj.GetType() != this.GetType())
        {
            return false;
        }

        return Equals((ReportSummaryData) obj);
    }

    public override int GetHashCode()
    {
        // Hashes only Source, matching the equality rule above.
        return Source != null ? Source.GetHashCode() : 0;
    }

    public static bool operator ==(ReportSummaryData left, ReportSummaryData right)
    {
        return Equals(left, right);
    }

    public static bool operator !=(ReportSummaryData left, ReportSummaryData right)
    {
        return !Equals(left, right);
    }

    public async Task<IList<ITraitDataRenderer>> GetSummaryTraitData(
        Record record,
        RecordDataColumnHeader[] includedHeaders,
        IProjectStorage storage,
        bool includeSubsectionData)
    {
        var summaryData = new List<ITraitDataRenderer>();

        var allRecordData = await record.FetchRecordData();

        foreach (var header in includedHeaders)
        {
            // Headers for which IsWktHeader returns true never produce a renderer here.
            if (!header.IsWktHeader())
            {
                // Takes the first data entry whose trait ID matches the header key; headers with
                // no matching data are skipped silently.
                var recordData = allRecordData.FirstOrDefault(r => r.Trait.Id == header.Key?.Id);

                if (recordData != null)
                {
                    if (recordData.Trait.DataType == DataType.Link &&
                        recordData.TraitData is LinkTraitData linkData)
                    {
                        // Link traits contribute nothing at all unless subsection data is
                        // included; they are never rendered as a plain value.
                        if (!includeSubsectionData)
                        {
                            continue;
                        }

                        var subsectionRecord = await linkData.FetchTargetRecord();

                        if (subsectionRecord != null)
                        {
                            // The subsection's headers come from its own record type's form, not
                            // from the caller's included fields.
                            var subsectionHeaders = await RecordDataColumnHeader.CreateFormHeader(
                                    storage,
                                    units,
                                    unitPreference,
                                    subsectionRecord.RecordType);

                            // Recursion always passes true, so links inside the subsection are
                            // followed too, and their rows are appended flat after the parent's
                            // earlier rows.
                            var subsectionSummary = await GetSummaryTraitData(
                                subsectionRecord, subsectionHeaders.ToArray(), storage, true);
                            summaryData.AddRange(subsectionSummary);
                        }
                    }
                    else
                    {
                        TraitDataRenderer renderer;

                        if (header.Type == RecordColumnHeaderType.ExplodedTrait)
                        {
                            // A missing ExplodedIndex falls back to index 0.
                            renderer = await TraitDataRenderer.GetExplodedTraitRenderer(
                                recordData,
                                header.ExplodedIndex ?? 0,
                                storage);
                        }
                        else
                        {
                            renderer = await TraitDataRenderer.CreateAndLoad(recordData, storage);
                        }

                        // Renderers whose display value is null, empty or whitespace are dropped.
                        if (!string.IsNullOrWhiteSpace(renderer.DisplayValue))
                        {
                            summaryData.Add(renderer);
                        }
                    }
                }
            }
        }

        return summaryData;
    }
}
