using DorneBex.DataSync.CloudSync;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using Newtonsoft.Json;
using System;
using System.Linq;
using Galsanex.Model;

namespace Galsanex.ViewModel
{
    /// <summary>
    /// Manages the different paths that can be requested for each report.
    /// </summary>
    public class ReportGenerationPath
    {
        /// <summary>
        /// With no column filter, FilterColumnPath stays null and is left out of the JSON.
        /// FilterRecordTypeId is left unset here and is set only through SetFilterColumn.
        /// </summary>
        public ReportGenerationPath(QuickFilter filter, RecordColumnPath generationPointFilterColumn = null)
        {
            Filter = filter;

            FilterColumnPath = generationPointFilterColumn;
        }

        public QuickFilter Filter { get; set; }

        public bool IncludeUserColumn { get; set; }

        public bool AllSearchRecordTypeTraits { get; set; }

        /// <summary>
        /// Null values are left out of the JSON, so a report with no column filter serializes
        /// without these keys.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public RecordColumnPath FilterColumnPath { get; protected set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string FilterRecordTypeId { get; protected set; }

        /// <summary>
        /// The user configurable name of this generation.
        /// </summary>
        public string ReportName { get; set; }

        /// <summary>
        /// The start date of records to search. If null, records from the beginning of time
        /// are used.
        /// </summary>
        public DateTimeOffset? StartDate { get; set; }

        /// <summary>
        /// The end date of records to search. If null, records until the end of time are
        /// included.
        /// </summary>
        public DateTimeOffset? EndDate { get; set; }

        /// <summary>
        /// Sets the record type and the column together so the two stay paired. recordType must not
        /// be null, and columnPath may be null.
        /// </summary>
        public void SetFilterColumn(RecordType recordType, RecordColumnPath columnPath)
        {
            FilterRecordTypeId = recordType.Id;
            FilterColumnPath = columnPath;
        }

        /// <summary>
        /// The default report sorts by modified time, newest first, and searches all record-type
        /// traits with no date limits.
        /// </summary>
        public static ReportGenerationPath CreateDefaultReport(RecordType filterRecordType = null)
        {
            var quickFilter = new QuickFilter()
            {
                Query = new RecordQuery() { Descending = true, SortOption = Galsanex.Storage.SortOption.Updated }
            };

            var generation = new ReportGenerationPath(quickFilter)
            {
                AllSearchRecordTypeTraits = true
            };

            // Passing a null column records the record type alone, so a default report can be
            // restricted to one type without a column filter.
            if(filterRecordType != null)
                generation.SetFilterColumn(filterRecordType, null);

            return generation;
        }
    }
}
