/*
 * Builds the report data generator for the quick report screen. It picks either one
 * ReportDataGenerator or a CombinedReportDataGenerator, based on the related record types, the
 * selected report items, record-detail mode and column customizations. It first waits for template
 * loading to finish, refreshes the report dates and builds one export profile that every generator
 * shares. When related record types exist and no single-generator shortcut applies, it collects
 * generators from the root-level selected record types. If none of those have selected fields, it
 * selects all fields and tries again.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData.Alias;
using Galsanex.Data.Export;
using Galsanex.Model;
using Galsanex.Properties;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sentry;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using GARRINIX.CoordinateSystems; using Galsanex.Data;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Mvvm.Core.Notification;
using System.Text.Json.Nodes;
using SimpleInjector;

#pragma warning disable BL0001

namespace Galsanex.ViewModel;

public partial class GenerateQuickReportViewModel : ScreenViewModel<GenerateQuickReportMessage>, ISearchViewModelParent
{
    /// <summary>
    /// includeGeometryWkt is passed unchanged to every generator created here, including those
    /// built by the record types.
    /// </summary>
    private async Task<IReportDataGenerator> CreateReportGenerator(bool includeGeometryWkt)
    {
        // Polls every 300 ms while IsLoading is true; no timeout is applied, so this keeps
        // awaiting for as long as loading lasts.
        while (IsLoading)
        {
            Logger.LogDebug("Awaiting template load before creating report generator");
            await Task.Delay(300);
        }
        InvalidateReportDates();
        
        var template = await CreateExportProfile();

        var generators = new List<ReportDataGenerator>();
        if (RelatedRecordTypes == null || RelatedRecordTypes.Count == 0)
        {
            // Without related record types, report on the selected records directly,
            // or emit a general report when there are none.
            if (ReportItems == null || ReportItems.Count == 0)
            {
                return new ReportDataGenerator(template, Storage, AppSettings, SpatialReferenceServices, IncludeExtras, default, includeGeometryWkt)
                {
                    ReportName = _header ?? StringResources.Report_GeneralReport,
                };
            }

            foreach (var item in ReportItems)
            {
                // Each report item gets its own generator filtered to that item's record, with
                // null as the first part of the filter pair.
                generators.Add(new ReportDataGenerator(template, Storage, AppSettings, SpatialReferenceServices, IncludeExtras, (null, item.Record), includeGeometryWkt)
                {
                    ReportName = _header,
                });
            }

            // With exactly one item, its generator is returned directly instead of being wrapped
            // in a combined generator.
            if (generators.Count == 1)
            {
                return generators[0];
            }
            
            // For example, three items give three generators, combined under the header or, when
            // the header is null, the combined-report name.
            return new CombinedReportDataGenerator(_header ?? StringResources.Report_CombinedReport, generators.ToArray());
        }
        else if (IsRecordDetail)
        {
            // Record detail: exactly one generator seeded with the first report item's record.
            return new ReportDataGenerator(
                template,
                Storage,
                AppSettings,
                SpatialReferenceServices,
                IncludeExtras,
                filterColumnValue: (null, ReportItems.First().Record),
                includeGeometryWkt);
        }
        else if (!HasColumnCustomizations)
        {
            // No column customizations: a single generator renders every selected column.
            if (RelatedRecordTypes.All(f => f.IsAllSelected) &&
                Equals(Level1RelatedRecordTypes, RelatedRecordTypes) &&
                (ReportItems?.Count == 1 || ReportItems == null || ReportItems?.Count == 0))
            {
                // Used only when every related type is fully selected, the list equals the level-1
                // list, and there is at most one item; with no items the filter record is null.
                return new ReportDataGenerator(template, Storage, AppSettings, SpatialReferenceServices, IncludeExtras, filterColumnValue: (null, ReportItems?.FirstOrDefault()?.Record), includeGeometryWkt)
                {
                    PrefetchedData = Message?.PrefetchedData,
                    ReportName = _header,
                };
            }
        }

        // Reached when column customizations exist or when the single-generator shortcut
        // conditions were not met.
        var rootNew = GetRootLevelSelectedRecordTypes();
        foreach (var f in rootNew)
        {
            var childGenerators = await f.GetReportGenerators(includeGeometryWkt);
            generators.AddRange(childGenerators);
        }
        if (generators.Count == 0)
        {
            // No selected fields - assume all fields selected
            Logger.LogWarning("Failed to find any recordTypes that had selected fields. Assuming all should be selected");
            foreach (var recordType in rootNew)
            {
                // Changes the record type's selection state, which stays changed after this call;
                // types that still have no selected fields are skipped.
                recordType.ToggleSelectAll(true);
                
                if (!recordType.HasSelectedFields)
                {
                    continue;
                }
                var childGenerators = await recordType.GetReportGenerators(includeGeometryWkt);
                generators.AddRange(childGenerators);
            }
        }

        if (generators.Count == 1)
        {
            return generators[0];
        }
        
        // The color comes from the related filter record type and is null when that type is null.
        var generator = new CombinedReportDataGenerator(_header, generators.ToArray())
        {
            ReportColor = RelatedFilterRecordType?.Color
        };

        // A single report item: take summary data and color from the first generator
        if (ReportItems?.Count == 1 && generators.Count > 0)
        {
            // With a single report item, these three assignments replace the combined summary data
            // and color with the first generator's, overriding the color set just above.
            generator.PrimaryData = generators[0].PrimaryData;
            generator.SecondaryData = await generators[0].GetSecondaryData();
            generator.ReportColor = generators[0].ReportColor;
        }
        
        return generator;
    }
}
