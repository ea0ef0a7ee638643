/*
 * Builds the table and summary data for a report from a template, the project storage and the app
 * settings. FetchTables does the main work: it queries records for the template's path filter, or
 * uses prefetched records, and settles a target SRID (UTM, state plane, user-chosen or project
 * default). It then asks GetTableRow for each row, which creates one table per record type on
 * first sight, merges in nested generators' and related-table rows, and rejects rows failing the
 * filter record or date range. The tables are cached in _tables until FilterColumnValue is set
 * again, and the target SRID is cached in _targetSrid once resolved. Primary and secondary summary
 * data are built lazily and memoized.
 */
using Humanizer;
using DorneBex.Core.Units;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using Galsanex.ViewModel.Map; using Galsanex.Services;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Gis; using Galsanex.ViewModel;
using GARRINIX.CoordinateSystems; using Galsanex.Data;
using DorneBex.Gis.Geometry; using GARRINIX.Geometry; using Galsanex.Data;
using DorneBex.Gis.Units;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using Newtonsoft.Json;
using ProjNet.CoordinateSystems;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Configuration;

namespace Galsanex.Data.Export;

public partial class ReportDataGenerator : IReportDataGenerator
{
	private readonly IAppSettings _appSettings;

	private readonly ISpatialReferenceServices _spatialReferenceServices;

	/// <summary>
	/// Assigning through the FilterColumnValue setter also clears the cached tables, so a new
	/// filter record forces a fresh fetch.
	/// </summary>
	private (RecordColumnPath FilterColumnPath, Record FilterRecord) _filterColumnValue;

	private IReportSummaryData _primaryData;

	private string _reportName;

	private IReportSummaryData[] _secondaryData;

	/// <summary>
	/// One table per record type, filled by FetchTables and shared with GetTableRow,
	/// FetchAnyRelatedTableData and merged nested generators. Null means not fetched yet; an empty
	/// dictionary is replayed as no tables.
	/// </summary>
	private Dictionary<RecordType, ReportTableData> _tables;

	/// <summary>
	/// Once set, GetTargetSrid returns this value unchanged. The UTM, state-plane and ResultantGis
	/// branches of FetchTables overwrite it.
	/// </summary>
	private int? _targetSrid;

	/// <summary>
	/// Created on first use by GetWKTFromGeoSpatialTraitData and reused for every geometry after
	/// that.
	/// </summary>
	private GeoJsonReader _geoJsonReader;

	/// <summary>
	/// When false, GetTableHeaders strips every WKT header from each new table.
	/// </summary>
	private bool _includeGeometryWkt;

	/// <summary>
	/// No data is fetched here. The filter passes through the property setter, which leaves _tables
	/// null.
	/// </summary>
	public ReportDataGenerator(ReportTemplate template, IProjectStorage storage, IAppSettings appSettings, ISpatialReferenceServices spatialReferenceServices, bool includeExtras, (RecordColumnPath FilterColumnPath, Record FilterRecord) filterColumnValue, bool includeGeometryWkt = false)
	{
		_appSettings = appSettings;
		_spatialReferenceServices = spatialReferenceServices;
		Template = template;
		FilterColumnValue = filterColumnValue;
		IncludeExtras = includeExtras;
		Storage = storage;
		_includeGeometryWkt = includeGeometryWkt;
	}

	public (RecordColumnPath FilterColumnPath, Record FilterRecord) FilterColumnValue
	{
		get
		{
			return _filterColumnValue;
		}
		// Clearing _tables makes the next FetchTables query again. GetTableRow relies on this when
		// it points each nested generator at a new parent record.
		private set
		{
			_filterColumnValue = value;
			_tables = null;
		}
	}

	public Record FilterRecord => FilterColumnValue.FilterRecord;

	public ILogger Logger => Storage.Logger;

	public ReportDataGenerator[] NestedData { get; set; }

	public ReportGenerationPath Path => Template.Path;

	public IReadOnlyList<RecordViewModel> PrefetchedData { get; set; }

	/// <summary>
	/// Memoized once non-null. With no FilterRecord it stays null and the ?? is evaluated again on
	/// each access. Related-trait details are filtered out here; CreateSecondaryData handles them
	/// through GetIncludedDetailsForRelatedRecordType.
	/// </summary>
	public IReportSummaryData PrimaryData => _primaryData ?? (_primaryData = ((FilterRecord == null) ? null : new ReportSummaryData(FilterRecord, Storage, _appSettings.UnitSystem, _appSettings.UnitPreference, Template.IncludedRecordDetails?.Where<(RecordColumnHeaderType, string)>(((RecordColumnHeaderType Type, string Id) t) => t.Type != RecordColumnHeaderType.RelatedTrait)?.ToArray())));

	public (Trait Trait, Record Record)[] RelatedData => Template.RelatedData;

	public bool ShowFilteredColumn { get; set; }

	public IProjectStorage Storage { get; }

	/// <summary>
	/// Falls back to the default VerticalDatum when Storage is null or has none.
	/// </summary>
	public VerticalDatum ProjectVerticalDatum => Storage?.ProjectVerticalDatum ?? default(VerticalDatum);

	public ReportTemplate Template { get; }

	public async Task<CoordinateSystemInfo> GetCoordinateSystemInfo()
	{
		// GetTargetSrid may resolve and cache _targetSrid as a side effect.
		return await _spatialReferenceServices.Directory.LookupCoordinateSystemInfo(GetTargetSrid(), SpatialReferenceAuthority.Epsg);
	}

	public async Task<(double X, double Y)> Transform(double x, double y)
	{
		// Pushes the resolved SRID into the shared service before every call.
		// TransformToCurrentTargetSrid skips this and uses whatever target the service already
		// holds.
		await _spatialReferenceServices.UpdateTargetSrid(GetTargetSrid());
		return _spatialReferenceServices.Transform(x, y);
	}

	public (double X, double Y) TransformToCurrentTargetSrid(double x, double y)
	{
		return _spatialReferenceServices.Transform(x, y);
	}

	public Task UpdateTargetSrid()
	{
		return _spatialReferenceServices.UpdateTargetSrid(GetTargetSrid());
	}

	public Dictionary<string, object> ReportMetaData { get; set; }

	public string ReportName
	{
		get
		{
			// Not stored: the default name is generated again on each read until a name is
			// assigned.
			return _reportName ?? GenerateDefaultReportName();
		}
		set
		{
			_reportName = value;
		}
	}

	/// <summary>
	/// Prefers the filter record's type colour. Otherwise it uses the cached record type named by
	/// the path's FilterRecordTypeId, and gives null when neither is available.
	/// </summary>
	public string ReportColor => FilterRecord?.RecordType.Color ?? ((Path?.FilterRecordTypeId == null) ? null : Storage.TryGetFromCache<RecordType>(Path.FilterRecordTypeId)?.Color);

	public bool IncludeExtras { get; internal set; }

	public IAsyncEnumerable<ReportTableData> FetchData(int? limit = null, CancellationToken cancellationToken = default(CancellationToken))
	{
		// Same enumeration as FetchTables with the record type keys dropped, so caching, sorting
		// and cancellation behave the same.
		return from table in FetchTables(limit, cancellationToken)
			select table.Data;
	}

	public Task<IReportSummaryData> GetPrimaryData()
	{
		return Task.FromResult(PrimaryData);
	}

	public async Task<IReportSummaryData[]> GetSecondaryData()
	{
		IReportSummaryData[] secondaryData = _secondaryData;
		// The result is memoized only when non-null; a null from CreateSecondaryData is rebuilt on
		// the next call.
		return secondaryData ?? (_secondaryData = await CreateSecondaryData());
	}

	public async Task<UnitSystem?> GetProjectedUnitSystem()
	{
		return GetProjectedUnitSystemFromCoordinateSystemInfo(await GetCoordinateSystemInfo());
	}

	/// <summary>
	/// Parses the WKT with ProjNet and checks only projected systems. A linear unit whose lowercase
	/// name contains "metre" or "meter" gives Metric, "foot" gives Imperial (for example "US survey
	/// foot"). Geographic systems and other units give null.
	/// </summary>
	public static UnitSystem? GetProjectedUnitSystemFromCoordinateSystemInfo(CoordinateSystemInfo coordinateSystemInfo)
	{
		CoordinateSystem coordinateSystem = new ProjNet.CoordinateSystems.CoordinateSystemFactory().CreateFromWkt(coordinateSystemInfo.Wkt);
		if (coordinateSystem is ProjectedCoordinateSystem projectedCoordinateSystem)
		{
			string linearUnitName = projectedCoordinateSystem.LinearUnit.Name.ToLowerInvariant();
			if (linearUnitName.Contains("metre") || linearUnitName.Contains("meter"))
			{
				return UnitSystem.Metric;
			}
			if (linearUnitName.Contains("foot"))
			{
				return UnitSystem.Imperial;
			}
		}
		return null;
	}

	/// <summary>
	/// SortDate wins when present. Otherwise the cell under the first Date header is parsed, and a
	/// missing header or unparseable text gives null. A null date makes both range comparisons in
	/// GetTableRow false, so undated rows pass the date filter.
	/// </summary>
	private static DateTimeOffset? GetRowDate(RecordRowData row, IEnumerable<RecordDataColumnHeader> tableHeader)
	{
		DateTimeOffset? rowDate = null;
		if (row.SortDate.HasValue)
		{
			rowDate = row.SortDate;
		}
		else
		{
			RecordDataColumnHeader dateHeader = tableHeader.FirstOrDefault((RecordDataColumnHeader h) => h.Type == RecordColumnHeaderType.Date);
			if (dateHeader != null && DateTimeOffset.TryParse(row[dateHeader], out DateTimeOffset parsedDate))
			{
				rowDate = parsedDate;
			}
		}
		return rowDate;
	}

	internal async IAsyncEnumerable<(RecordType recordType, ReportTableData Data)> FetchTables(int? limit = null, [EnumeratorCancellation] CancellationToken cancellationToken = default(CancellationToken))
	{
		Logger.LogDebug("Fetching tables for " + (ReportName ?? Path?.ReportName ?? "a report"));
		// Later enumerations replay the cached tables without querying or sorting again.
		if (_tables?.Values != null)
		{
			foreach (KeyValuePair<RecordType, ReportTableData> item in _tables)
			{
				yield return (recordType: item.Key, Data: item.Value);
			}
			yield break;
		}
		// The dictionary is created before the early exits, so a missing path or a record-detail
		// template caches an empty result that later calls replay.
		_tables = new Dictionary<RecordType, ReportTableData>();
		// Records whether filtering by the filter record actually took effect. It only drives the
		// warning after the row loop.
		bool dataFetched = false;
		if (Path == null)
		{
			Logger.LogWarning("No report path to fetch historical data");
			yield break;
		}
		bool? isRecordDetail = Template.IsRecordDetail;
		if (isRecordDetail.HasValue && isRecordDetail.Value)
		{
			Logger.LogDebug("Only the record detail will be included in report. Template indicates historical data should not be included");
			yield break;
		}
		bool hasSubsectionData = false;
		IReadOnlyList<RecordViewModel> result = null;
		if (PrefetchedData == null)
		{
			RecordQuery query = Path.Filter.Query;
			// A date range on either the path or the query needs checking. Storage filters by its
			// own record dates unless a filtered type has a date trait marked as the record date.
			if (Path.StartDate.HasValue || Path.EndDate.HasValue || query.StartDate.HasValue || query.EndDate.HasValue)
			{
				if (query.RecordTypeFilters != null && query.RecordTypeFilters.Length != 0)
				{
					bool useRecord = false;
					foreach (string recordTypeId in query.RecordTypeFilters)
					{
						IEnumerable<Trait> dateTraits = from t in await Storage.GetTraits(recordTypeId)
							where t.DataType == DataType.Date
							select t;
						foreach (Trait trait in dateTraits)
						{
							if (trait.MetaData?.DateMetaData?.IsRecordDate == true)
							{
								useRecord = true;
								break;
							}
						}
						if (useRecord)
						{
							break;
						}
					}
					// In that case the range moves from the query to Path, and GetTableRow filters
					// each row through GetRowDate instead. The ??= keeps any dates the path
					// already had.
					if (useRecord)
					{
						Logger.LogDebug("Filtered record types have custom recordType date traits.  Dates will be manually filtered");
						Path.StartDate ??= query.StartDate;
						Path.EndDate ??= query.EndDate;
						query = query with
						{
							StartDate = null,
							EndDate = null
						};
					}
				}
				else
				{
					Logger.LogInformation("Date filter exists but no specific record types are being filtered. Using the Record dates.");
				}
			}
			// A single-step filter path (no Next) can be answered by the query itself through
			// RecordId. Deeper paths are checked per row by MatchesFilterColumn.
			if (FilterColumnValue.FilterRecord != null && FilterColumnValue.FilterColumnPath?.Next == null)
			{
				query = query with
				{
					RecordId = FilterColumnValue.FilterRecord.Id
				};
				dataFetched = true;
			}
			else if (FilterColumnValue.FilterRecord != null)
			{
				Logger.LogDebug("Query did not handle filtering for " + FilterColumnValue.FilterRecord.Name + " on " + ReportName);
			}
			// With no caller limit, 99999 is used as the query limit.
			query = query with
			{
				Limit = limit ?? 99999
			};
			// For a one-row fetch without type filters, the limit widens to 999. With type
			// filters, each leaf record type gets its own query limited to 1, so every table can
			// receive a row.
			if (limit == 1)
			{
				if (query.RecordTypeFilters == null || query.RecordTypeFilters.Length == 0)
				{
					query = query with
					{
						Limit = 999
					};
					IReadOnlyList<Record> records = await Storage.SearchRecords(query);
					result = records.ToSearchResults(Storage, query).ToList();
				}
				else
				{
					List<RecordViewModel> list = new List<RecordViewModel>();
					foreach (string recordTypeId in query.RecordTypeFilters)
					{
						RecordType tableRecordType = await Storage.LookupAsync<RecordType>(recordTypeId);
						IReadOnlyCollection<RecordType> leafRecordTypes = await Storage.GetLeafRecordTypes(tableRecordType);
						foreach (RecordType leafRecordType in leafRecordTypes)
						{
							RecordQuery typeSpecificQuery = query with
							{
								RecordTypeFilters = new string[1] { leafRecordType.Id }
							};
							IReadOnlyList<Record> typeRecords = await Storage.SearchRecords(typeSpecificQuery);
							list.AddRange(typeRecords.ToSearchResults(Storage, typeSpecificQuery));
						}
					}
					result = list;
				}
			}
			else
			{
				IReadOnlyList<Record> records = await Storage.SearchRecords(query);
				result = records.ToSearchResults(Storage, query).ToList();
			}
			// ExcludeSubsections counts as on when null or true. If any filtered record type is
			// itself a subsection, subsection records are skipped in the row loop below.
			if (query.ExcludeSubsections != false && query.RecordTypeFilters != null)
			{
				foreach (string recordTypeId in query.RecordTypeFilters)
				{
					RecordType filterRecordType = await Storage.LookupAsync<RecordType>(recordTypeId);
					if (filterRecordType.IsSubsection)
					{
						hasSubsectionData = true;
						break;
					}
				}
			}
		}
		else
		{
			// Prefetched records bypass the query and the date and subsection setup. dataFetched
			// is set so the filter warning cannot fire.
			result = PrefetchedData.Select((RecordViewModel r) => r.Record).ToSearchResults(Storage, null).ToList();
			dataFetched = true;
		}
		Logger.LogInformation("Found {ResultsCount} records for report {ReportName}", result.Count, ReportName);
		Stopwatch tableTimer = Stopwatch.StartNew();
		// The source CRS is aligned with the project before any target is chosen, because every
		// later transform uses both.
		await _spatialReferenceServices.UpdateSourceCrsToMatchProject(Storage);
		if (Template.CoordinateSystem?.DisplayCoordinateSystem == CoordinateSystemType.Utm)
		{
			// A UTM failure only warns, and the target stays as it was. A state-plane failure
			// instead asks the user to pick a system.
			if (!(await SetCorrectCoordinateReferenceSystemForUtm(result)))
			{
				await Mvvm.Core.Notification.UserNotification.ShowWarning(StringResources.ReportData_UnableToUpdateCrs, StringResources.ReportData_CrsUpdate);
			}
		}
		else if (Template.CoordinateSystem?.DisplayCoordinateSystem == CoordinateSystemType.StatePlane && !(await SetCorrectCoordinateReferenceSystemForStatePlane(result)))
		{
			// This completion source connects the notification buttons to this method. Specify
			// opens a spatial reference search and completes with ResultantGis settings for the
			// chosen SRID. Closing the search without a choice, or pressing Cancel, cancels it.
			TaskCompletionSource<CoordinateSystemSettings> sridSelectionTask = new TaskCompletionSource<CoordinateSystemSettings>();
			Mvvm.Core.Notification.BlockingUserNotification notification = await Mvvm.Core.Notification.BlockingUserNotification.ShowWarning(StringResources.ReportData_FailedToFindCrs, StringResources.DxfExport_Title, Mvvm.Core.Notification.NotificationAction.ForAction(async delegate
			{
				SpatialReferenceSearchMessage message = new SpatialReferenceSearchMessage(false, true);
				Action<SpatialReferenceSearchMessage> handler = delegate(SpatialReferenceSearchMessage msg)
				{
					if (msg.SelectedSystem != null)
					{
						sridSelectionTask.TrySetResult(new CoordinateSystemSettings(Template.CoordinateSystem.AngularCoordinateFormat, CoordinateSystemType.ResultantGis, (int)msg.SelectedSrid.Value, msg.SelectedSridName));
					}
					else
					{
						sridSelectionTask.TrySetCanceled();
					}
				};
				message.AfterHidden(handler);
				await message.Show();
			}, StringResources.Specify, true), Mvvm.Core.Notification.NotificationAction.ForAction(delegate
			{
				sridSelectionTask.TrySetCanceled();
			}, StringResources.Cancel, true));
			await notification;
			// Awaiting a canceled completion source throws, which ends the enumeration. A chosen
			// system replaces the template's coordinate settings and so goes through the
			// ResultantGis branch below.
			CoordinateSystemSettings crs = await sridSelectionTask.Task;
			if (crs != null)
			{
				Template.CoordinateSystem = crs;
			}
		}
		// ResultantGis pins _targetSrid to the display SRID. Any other type resolves the SRID
		// through GetTargetSrid, which keeps a UTM or state-plane SRID set above.
		if (Template.CoordinateSystem?.DisplayCoordinateSystem == CoordinateSystemType.ResultantGis)
		{
			if (Template.CoordinateSystem.DisplaySrid.HasValue)
			{
				_targetSrid = Template.CoordinateSystem.DisplaySrid.Value;
				await _spatialReferenceServices.UpdateTargetSrid(Template.CoordinateSystem.DisplaySrid.Value);
			}
			else
			{
				await Mvvm.Core.Notification.ToastNotification.ShowWarning(StringResources.ReportData_FailedToUpdateCrs);
			}
		}
		else
		{
			await _spatialReferenceServices.UpdateTargetSrid(GetTargetSrid());
		}
		// Built only after the target SRID is settled; its transforms use the service's target at
		// the time each row's geometry is converted.
		Func<(double X, double Y, double Z), (double X, double Y, double Z)> coordinateTransformer = await GetCoordinateTransformer();
		// Records are processed grouped by record type name. Cancellation is checked once per
		// record.
		foreach (RecordViewModel record in from t in result
			orderby t.RecordType.Name
			select t)
		{
			cancellationToken.ThrowIfCancellationRequested();
			if (hasSubsectionData && record.RecordType.IsSubsection)
			{
				Logger.LogDebug($"Excluding {record.RecordName} ({record.RecordType.Name}) from report because it's a subsection");
				continue;
			}
			// A null row means GetTableRow rejected the record on the filter column or date range.
			ReportRowData recordRowData = await GetTableRow(record, (GeoSpatialTraitData geoData) => GetWKTFromGeoSpatialTraitData(geoData, coordinateTransformer), null, cancellationToken);
			if (recordRowData != null)
			{
				// GetTableRow creates the table for a new record type before it returns, so this
				// lookup always finds it.
				_tables[record.RecordType].AddRow(recordRowData);
				if (FilterColumnValue.FilterColumnPath != null)
				{
					dataFetched = true;
				}
			}
			else
			{
				// A rejected row also counts as the filter having been applied.
				dataFetched = true;
			}
		}
		// Logged only when a filter record exists, the query returned records, and no step marked
		// the filter as handled.
		if (!dataFetched && FilterColumnValue.FilterRecord != null && result.Count > 0)
		{
			Storage.Logger.LogWarning($"Failed to filter by generation point:{FilterColumnValue.FilterRecord?.Name} {FilterColumnValue.FilterColumnPath.ToDisplayPath()} ({FilterColumnValue.FilterColumnPath?.TraitPath})");
			Storage.Logger.LogError("No filter column match found when generating report");
		}
		Logger.LogInformation($"Fetch {_tables.Count} tables took {tableTimer.ElapsedMilliseconds} ms for report {ReportName ?? Path.ReportName ?? "unnamed"}");
		// Each table is sorted by the path query's sort option just before it is yielded, so
		// sorting runs as the caller enumerates.
		foreach (KeyValuePair<RecordType, ReportTableData> table in _tables)
		{
			cancellationToken.ThrowIfCancellationRequested();
			Logger.LogDebug($"Sorting report table {table.Key.Name} with {((ICollection<ReportRowData>)table.Value.RowData)?.Count} rows");
			table.Value.Sort(Path.Filter.Query.SortOption, Path.Filter.Query.Descending);
			yield return (recordType: table.Key, Data: table.Value);
		}
	}

	/// <summary>
	/// Returns null when the template has neither included details nor related data. Otherwise each
	/// related item with an id yields a summary, titled "TraitName: RecordName", but only when it
	/// has included details. The stored record is preferred over the one carried in the template.
	/// </summary>
	private async Task<IReportSummaryData[]> CreateSecondaryData()
	{
		if (Template.IncludedRecordDetails == null && RelatedData == null)
		{
			return null;
		}
		List<IReportSummaryData> data = new List<IReportSummaryData>();
		if (RelatedData != null && data.Count <= 0)
		{
			(Trait, Record)[] relatedData = RelatedData;
			for (int i = 0; i < relatedData.Length; i++)
			{
				(Trait, Record) item = relatedData[i];
				if (item.Item2?.Id == null)
				{
					continue;
				}
				Record lookedUpRecord = await Storage.LookupAsync<Record>(item.Item2.Id);
				Record record = lookedUpRecord ?? item.Item2;
				(RecordColumnHeaderType Type, string Id)[] includedRecordDetailsForRelatedRecordType = GetIncludedDetailsForRelatedRecordType(item.Item1.Id);
				if (includedRecordDetailsForRelatedRecordType != null && includedRecordDetailsForRelatedRecordType.Length != 0)
				{
					ReportSummaryData summaryData = new ReportSummaryData(record, Storage, _appSettings.UnitSystem, _appSettings.UnitPreference, includedRecordDetailsForRelatedRecordType, item.Item1.Name + ": " + record.Name)
					{
						IncludeSubsectionData = true
					};
					data.Add(summaryData);
				}
			}
		}
		return data.ToArray();
	}

	/// <summary>
	/// Last-resort match: any link trait data on the record whose target is the filter record's id.
	/// </summary>
	private async Task<bool> FallbackMatchAnyColumn(RecordViewModel item)
	{
		if (FilterColumnValue.FilterRecord != null)
		{
			foreach (RecordData traitData in await item.GetTraitData())
			{
				if (traitData.TraitData is LinkTraitData linkTraitData && linkTraitData.TargetRecordId == FilterColumnValue.FilterRecord.Id)
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Compares the header key with the trait of the filter path's first step.
	/// </summary>
	private bool IsFilterColumnHeader(RecordDataColumnHeader h)
	{
		return h.Key == FilterColumnValue.FilterColumnPath.First?.Trait;
	}

	private static bool IsRelatedTableCell(RecordDataCellViewModel cell)
	{
		return cell.Header.Trait?.IsRelatedTable() == true;
	}

	/// <summary>
	/// For each related-table link cell whose trait names a related record type, queries up to 9999
	/// records of that type tied to this record. Rows are built with the cell as parent, so
	/// GetTableRow skips the filter and date checks. Each row is appended to its own record type's
	/// table, which is created on demand.
	/// </summary>
	private async Task FetchAnyRelatedTableData(RecordViewModel item, ReportRowData row, Func<GeoSpatialTraitData, string> wktConverter = null, CancellationToken cancellationToken = default(CancellationToken))
	{
		RecordDataCellViewModel[] relatedCells = row.Cells?.Where(IsRelatedTableCell).ToArray();
		if (relatedCells == null || relatedCells.Length == 0)
		{
			return;
		}
		Logger.LogInformation("Report '" + ReportName + "' includes related tables");
		int relatedRecordCount = 0;
		foreach (RecordDataCellViewModel cell in relatedCells)
		{
			if (!(cell.TraitData is LinkTraitData linkTraitData))
			{
				continue;
			}
			string relatedRecordTypeId = cell.TraitData.Trait.RelatedRecordTypeId;
			if (relatedRecordTypeId == null)
			{
				continue;
			}
			Logger.LogDebug("Getting related " + cell.Header.Text + " table data for " + item.RecordName);
			RecordQuery query = new RecordQuery
			{
				RecordId = item.RecordId,
				RecordTypeFilters = new string[1] { relatedRecordTypeId },
				Limit = 9999
			};
			IReadOnlyList<Record> records = await Storage.SearchRecords(query);
			List<RecordViewModel> relatedRecords = records.ToSearchResults(Storage, query).ToList();
			if (relatedRecords.Count > 0)
			{
				Logger.LogDebug($"Adding {relatedRecords.Count} related table data records");
				relatedRecordCount += relatedRecords.Count;
				foreach (RecordViewModel relatedRecord in relatedRecords)
				{
					ReportRowData relatedRow = await GetTableRow(relatedRecord, wktConverter, cell, cancellationToken);
					if (relatedRow != null)
					{
						_tables[relatedRecord.RecordType].AddRow(relatedRow);
					}
				}
			}
			else
			{
				Logger.LogDebug("No related table data found " + linkTraitData.DisplayText);
			}
		}
		Logger.LogInformation($"Finished fetching {relatedRecordCount} related table data records for {item.RecordName}");
	}

	/// <summary>
	/// The sample point is the lower-left corner of the first usable bounding box. With no point
	/// the method returns true and keeps the current target. Zones outside 1–60 fail. A point with
	/// Y &gt;= 0 selects the northern hemisphere, and the SRID is the ProjNet WGS84 UTM authority
	/// code.
	/// </summary>
	private async Task<bool> SetCorrectCoordinateReferenceSystemForUtm(IReadOnlyList<RecordViewModel> records)
	{
		Point2D point = GetValidGeoPointInRecords(records);
		if (point == null)
		{
			Logger.LogDebug("UTM zone could not be identified from {0} records", records.Count);
			return true;
		}
		int zone = SpatialReferenceServices.GetUtmZone(point).Item1;
		if (zone < 1 || zone > 60)
		{
			Logger.LogWarning($"Failed to update target srid. Invalid utm zone: {zone}");
			return false;
		}
		ProjectedCoordinateSystem utmCoordinateSystem = ProjectedCoordinateSystem.WGS84_UTM(zone, point.Y >= 0.0);
		_targetSrid = (int)utmCoordinateSystem.AuthorityCode;
		await _spatialReferenceServices.UpdateTargetSrid(_targetSrid.Value);
		return true;
	}

	/// <summary>
	/// Returns true without change when no point is found. Returns false when the service has no
	/// state plane for the point, which makes FetchTables prompt the user.
	/// </summary>
	private async Task<bool> SetCorrectCoordinateReferenceSystemForStatePlane(IReadOnlyList<RecordViewModel> records)
	{
		Point2D point = GetValidGeoPointInRecords(records);
		if (point == null)
		{
			Logger.LogDebug("State plane could not be identified from {0} records", records.Count);
			return true;
		}
		int? statePlaneSrid = _spatialReferenceServices.GetStatePlaneSridForLocation(point);
		if (!statePlaneSrid.HasValue)
		{
			return false;
		}
		_targetSrid = statePlaneSrid;
		await _spatialReferenceServices.UpdateTargetSrid(_targetSrid.Value);
		return true;
	}

	/// <summary>
	/// Only the first record with a bounding box whose MinX and MinY are not NaN is used; later
	/// records are ignored.
	/// </summary>
	private Point2D GetValidGeoPointInRecords(IReadOnlyList<RecordViewModel> records)
	{
		foreach (RecordViewModel r in records)
		{
			BoundingBox boundingBox = r.Record.BoundingBox;
			if (boundingBox != null && !double.IsNaN(boundingBox.MinX) && !double.IsNaN(boundingBox.MinY))
			{
				return new Point2D(r.Record.BoundingBox.MinX, r.Record.BoundingBox.MinY);
			}
		}
		return null;
	}

	/// <summary>
	/// Checks sources in order. A filter record gives "&lt;TypeName&gt; Report -
	/// &lt;RecordName&gt;". Next come the path's ReportName, then the cached filter type name plus
	/// " Report". With no prefetched data the active database name is used; otherwise the general
	/// report string.
	/// </summary>
	private string GenerateDefaultReportName()
	{
		if (FilterColumnValue.FilterRecord != null)
		{
			return FilterColumnValue.FilterRecord.RecordType.Name + " Report - " + FilterColumnValue.FilterRecord.Name;
		}
		if (Path != null)
		{
			if (Path.ReportName != null)
			{
				return Path.ReportName;
			}
			if (Path.FilterRecordTypeId != null)
			{
				string recordTypeName = Storage.TryGetFromCache<RecordType>(Path.FilterRecordTypeId)?.Name;
				if (!string.IsNullOrEmpty(recordTypeName))
				{
					return recordTypeName + " Report";
				}
			}
		}
		if (PrefetchedData == null || PrefetchedData.Count == 0)
		{
			return Storage.ActiveDatabaseName;
		}
		return StringResources.Report_GeneralReport;
	}

	/// <summary>
	/// Supplies the axis labels and CRS name for exploded coordinate columns. UTM uses fixed
	/// easting/northing labels. ResultantGis with an SRID uses that CRS's axis names, title-cased
	/// through Humanizer. Anything else uses longitude/latitude and the geographic CRS of the
	/// project SRID, or WGS84 when the project has none.
	/// </summary>
	private async Task<(string Easting, string Northing, string Name)> GetCoordinateSystemInfo(ISpatialReferenceDirectory directory)
	{
		if (Template.CoordinateSystem?.DisplayCoordinateSystem == CoordinateSystemType.Utm)
		{
			return (Easting: StringResources.Easting, Northing: StringResources.Northing, Name: "WGS 84 / UTM");
		}
		if (Template.CoordinateSystem?.DisplayCoordinateSystem == CoordinateSystemType.ResultantGis && Template.CoordinateSystem.DisplaySrid.HasValue)
		{
			ProjNet.CoordinateSystems.CoordinateSystem authorityCoordinateSystem = await directory.LookupCoordinateSystem(Template.CoordinateSystem.DisplaySrid.Value, SpatialReferenceAuthority.Epsg);
			return (Easting: authorityCoordinateSystem.GetAxis(0).Name.Transform(To.LowerCase, To.TitleCase), Northing: authorityCoordinateSystem.GetAxis(1).Name.Transform(To.LowerCase, To.TitleCase), Name: authorityCoordinateSystem.Name);
		}
		int srid = Storage.ProjectSrid.GetValueOrDefault(SpatialReferenceDirectory.Wgs84Srid);
		ProjNet.CoordinateSystems.CoordinateSystem coordinateSystem = await directory.LookupCoordinateSystem(srid, SpatialReferenceAuthority.Epsg);
		return (Easting: StringResources.Longitude, Northing: StringResources.Latitude, Name: coordinateSystem.GetGeographicCrs().Name);
	}

	private async Task<Func<(double X, double Y, double Z), (double X, double Y, double Z)>> GetCoordinateTransformer()
	{
		// Imperial Z conversion is decided once here from the target CRS's linear unit, not per
		// coordinate.
		UnitSystem? projectedUnitSystem = await GetProjectedUnitSystem();
		bool isProjectedInImperialUnits = projectedUnitSystem == UnitSystem.Imperial;
		await UpdateTargetSrid();
		// X/Y go through the shared service's current target. A Z value that is not NaN is
		// converted from metres to feet only for imperial projected targets; for example, 10 m
		// becomes about 32.8 ft.
		Func<(double X, double Y, double Z), (double X, double Y, double Z)> func = delegate((double X, double Y, double Z) source)
		{
			(double X, double Y) transformed = TransformToCurrentTargetSrid(source.X, source.Y);
			double z = source.Z;
			if (!double.IsNaN(source.Z) && isProjectedInImperialUnits)
			{
				z = UnitConverter.ConvertValue(z, DorneBex.Core.Units.Unit.Meter, DorneBex.Core.Units.Unit.Feet);
			}
			return (X: transformed.X, Y: transformed.Y, Z: z);
		};
		return func;
	}

	/// <summary>
	/// Returns an empty string for a missing value, blank GeoJSON, or any parse or transform error,
	/// which is logged. The reader is set up for three dimensions so Z reaches the transformer.
	/// </summary>
	private string GetWKTFromGeoSpatialTraitData(GeoSpatialTraitData geoData, Func<(double X, double Y, double Z), (double X, double Y, double Z)> coordinateTransformer)
	{
		if (geoData?.GeoValue == null)
		{
			return "";
		}
		if (_geoJsonReader == null)
		{
			_geoJsonReader = new GeoJsonReader(GeometryFactory.Default, new JsonSerializerSettings(), 3);
		}
		string geoJson = geoData.GeoValue?.GeoJson;
		if (string.IsNullOrWhiteSpace(geoJson))
		{
			return "";
		}
		try
		{
			Geometry geometry = _geoJsonReader.Read<Geometry>(geoJson);
			// The coordinate transformer is applied to the parsed geometry before it is written
			// out as WKT.
			geometry.Apply(new CoordinateSequenceTransformer(coordinateTransformer));
			return geometry.AsText();
		}
		catch (Exception e)
		{
			Logger.LogError(e, "Failed to convert a records geoJson to valid geometry");
			return "";
		}
	}

	/// <summary>
	/// Prefers the table header that matches the filter path's first trait. Without one, it
	/// searches the record's own trait data by trait id. The result is null unless it is link trait
	/// data.
	/// </summary>
	private async Task<RecordData<LinkTraitData>> GetFirstLevelTraitData(IEnumerable<RecordDataColumnHeader> tableHeader, RecordRowData row, RecordViewModel item)
	{
		RecordDataColumnHeader recordDataColumnHeader = tableHeader.FirstOrDefault(IsFilterColumnHeader);
		return ((recordDataColumnHeader != null) ? (row.GetTraitData(recordDataColumnHeader) as RecordData<LinkTraitData>) : ((await item.GetTraitData()).FirstOrDefault(IsFilterColumnTraitData) as RecordData<LinkTraitData>));
	}

	/// <summary>
	/// Without template details, a single RelatedTrait entry for the trait is returned. Otherwise
	/// it keeps entries whose Id contains the trait id as a substring.
	/// </summary>
	private (RecordColumnHeaderType Type, string Id)[] GetIncludedDetailsForRelatedRecordType(string relatedTraitId)
	{
		if (Template.IncludedRecordDetails == null)
		{
			return new (RecordColumnHeaderType Type, string Id)[1] { (Type: RecordColumnHeaderType.RelatedTrait, Id: relatedTraitId) };
		}
		return Template.IncludedRecordDetails.Where<(RecordColumnHeaderType Type, string Id)>(((RecordColumnHeaderType Type, string Id) i) => i.Id.Contains(relatedTraitId)).ToArray();
	}

	/// <summary>
	/// Headers come from the path's search traits and the requested columns; null columns lets
	/// CreateFormHeader choose its own set.
	/// </summary>
	private async Task<List<RecordDataColumnHeader>> GetTableHeaders(Record item, (RecordColumnHeaderType Type, string Id)[] columns)
	{
		List<RecordDataColumnHeader> columnHeaders = await RecordDataColumnHeader.CreateFormHeader(Path.AllSearchRecordTypeTraits, columns, item.RecordType, Storage, _appSettings.UnitSystem, _appSettings.UnitPreference, Path.FilterColumnPath, true);
		(string Easting, string Northing, string Name) coordinateSystemInfo = await GetCoordinateSystemInfo(_spatialReferenceServices.Directory);
		columnHeaders.ForEach(delegate(RecordDataColumnHeader h)
		{
			// For exploded headers of this value type, index 0 is relabelled with the northing
			// name and index 1 with the easting name, for example "Northing (WGS 84 / UTM)". Other
			// indexes keep their text.
			if (h.Type == RecordColumnHeaderType.ExplodedTrait && h.Trait.ValueType == 1)
			{
				h.Text = ((!h.ExplodedIndex.HasValue) ? h.Text : ((h.ExplodedIndex == 0) ? (coordinateSystemInfo.Northing + " (" + coordinateSystemInfo.Name + ")") : ((h.ExplodedIndex != 1) ? h.Text : (coordinateSystemInfo.Easting + " (" + coordinateSystemInfo.Name + ")"))));
			}
		});
		if (!_includeGeometryWkt)
		{
			columnHeaders.RemoveAll((RecordDataColumnHeader x) => x.IsWktHeader());
		}
		return columnHeaders;
	}

	/// <summary>
	/// Creates the table and its header the first time a record type is seen, then builds the row
	/// against that shared header. Nested generators or related tables add their rows before this
	/// row is checked. Only top-level rows (no related parent) go through the filter-column and
	/// date checks. Null means the row was rejected.
	/// </summary>
	private async Task<ReportRowData> GetTableRow(RecordViewModel item, Func<GeoSpatialTraitData, string> wktConverter = null, RecordDataCellViewModel relatedCellParent = null, CancellationToken cancellationToken = default(CancellationToken))
	{
		bool tableCreated = false;
		if (!_tables.ContainsKey(item.RecordType))
		{
			Logger.LogDebug("Creating table header for " + item.RecordType.Name);
			(RecordColumnHeaderType Type, string Id)[] visibleColumns = Path.Filter.VisibleColumns;
			// Related-table rows ignore the path's visible columns and fall back to the default
			// header set.
			if (relatedCellParent != null && visibleColumns != null)
			{
				if (visibleColumns.Any<(RecordColumnHeaderType Type, string Id)>(((RecordColumnHeaderType Type, string Id) c) => c.Type == RecordColumnHeaderType.RelatedTrait))
				{
					Logger.LogWarning("TODO - honor explicit subsection columns??");
				}
				visibleColumns = null;
			}
			List<RecordDataColumnHeader> newTableHeader = await GetTableHeaders(item.Record, visibleColumns);
			tableCreated = true;
			_tables.Add(item.RecordType, new ReportTableData(item.RecordType, newTableHeader));
			Logger.LogDebug($"{item.RecordType.Name} table header includes {newTableHeader.Count} columns");
		}
		IReadOnlyList<RecordDataColumnHeader> tableHeader = _tables[item.RecordType].TableHeader;
		ReportRowData row = new ReportRowData(item, tableHeader, wktConverter);
		await row.CreateRowAsync(false);
		// Stored on the view model because MatchesFilterColumn reads the row back from
		// item.RowData.
		item.RowData = row;
		// Each nested generator is pointed at this record through the FilterColumnValue setter,
		// which clears its cache so it queries again. Its tables are merged into this one, with
		// rows re-headed to the existing table's header. Related tables are fetched only when
		// there are no nested generators.
		if (NestedData != null && NestedData.Length != 0)
		{
			foreach (ReportDataGenerator nestedGenerator in NestedData)
			{
				nestedGenerator.FilterColumnValue = (nestedGenerator.FilterColumnValue.FilterColumnPath, item.Record);
				await foreach ((RecordType recordType, ReportTableData data) in nestedGenerator.FetchTables(null, cancellationToken))
				{
					if (_tables.ContainsKey(recordType))
					{
						ReportTableData existingTable = _tables[recordType];
						Logger.LogDebug("Merging nested " + item.RecordName + " into " + recordType.Name);
						foreach (ReportRowData nestedRow in data.RowData)
						{
							nestedRow.UpdateHeader(existingTable.TableHeader);
							existingTable.AddRow(nestedRow);
						}
					}
					else
					{
						_tables.Add(recordType, data);
					}
				}
			}
		}
		else
		{
			await FetchAnyRelatedTableData(item, row, null, cancellationToken);
		}
		if (relatedCellParent == null)
		{
			if (FilterColumnValue.FilterColumnPath != null)
			{
				// The nested and related rows above are already added by this point, even when
				// this row is rejected here.
				if (!(await MatchesFilterColumn(tableHeader, item)))
				{
					return null;
				}
			}
			else if (tableCreated && FilterRecord != null && Path.FilterColumnPath == null && !ShowFilteredColumn)
			{
				(RecordDataColumnHeader Header, RecordData ColumnData)[] filterColumns = row.GetTraitData().Where(MatchesFilterRecord).ToArray();
				if (filterColumns.Length == 1)
				{
					filterColumns[0].Header.Weight = 0.0;
				}
			}
			// Inclusive range: a row is dropped only when its date is strictly before StartDate or
			// strictly after EndDate.
			if (Path.StartDate.HasValue || Path.EndDate.HasValue)
			{
				DateTimeOffset? rowDate = GetRowDate(row, tableHeader);
				if (rowDate < Path.StartDate)
				{
					return null;
				}
				if (rowDate > Path.EndDate)
				{
					return null;
				}
			}
		}
		return row;
	}

	/// <summary>
	/// Returns the cached SRID when present. Otherwise it uses the template's ResultantGis display
	/// SRID if it is 1000 or more, else the project SRID, else WGS84. For example, a display SRID
	/// of 500 falls back to the project SRID. The result is cached.
	/// </summary>
	private int GetTargetSrid()
	{
		if (_targetSrid.HasValue)
		{
			return _targetSrid.Value;
		}
		int targetSrid;
		if (Template.CoordinateSystem?.DisplayCoordinateSystem == CoordinateSystemType.ResultantGis && Template.CoordinateSystem.DisplaySrid >= 1000)
		{
			targetSrid = Template.CoordinateSystem.DisplaySrid.Value;
		}
		else
		{
			targetSrid = Storage.ProjectSrid.GetValueOrDefault(SpatialReferenceDirectory.Wgs84Srid);
		}
		_targetSrid = targetSrid;
		return targetSrid;
	}

	/// <summary>
	/// Checks in three stages. First, a header matching the filter path compares its link values
	/// with the filter record id. Second, first-level link data matches if it belongs to the filter
	/// record, or else a count query of the linked target's record type tied to the filter record
	/// finds any hit. Third, any link column targeting the filter record matches.
	/// </summary>
	private async Task<bool> MatchesFilterColumn(IReadOnlyList<RecordDataColumnHeader> tableHeader, RecordViewModel item)
	{
		RecordDataColumnHeader filterHeader = tableHeader.FirstOrDefault(MatchesFilterColumnHeader);
		RecordRowData row = item.RowData;
		if (filterHeader != null)
		{
			if (!(row.GetTraitData(filterHeader) is RecordData<LinkTraitData> linkData))
			{
				return false;
			}
			return linkData.TraitData.Values.Contains(FilterColumnValue.FilterRecord.Id);
		}
		RecordData<LinkTraitData> firstLevelData = await GetFirstLevelTraitData(tableHeader, row, item);
		if (firstLevelData != null)
		{
			if (FilterRecord?.Id == firstLevelData.Record.Id)
			{
				return true;
			}
			Record targetRecord = await firstLevelData.TraitData.FetchTargetRecord();
			if (targetRecord == null)
			{
				Logger.LogWarning("Could not look up relationship id " + firstLevelData.TraitData.TargetRecordId + " on " + firstLevelData.Trait.Name);
				return false;
			}
			Logger.LogWarning("Manual query required to determine match for " + item.RecordName + " and " + FilterRecord?.Name);
			RecordQuery countQuery = new RecordQuery
			{
				QueryMetaData = new QueryMetaData
				{
					CountOnly = true
				},
				RecordId = FilterRecord?.Id,
				RecordTypeFilters = new string[1] { targetRecord.RecordTypeId }
			};
			await Storage.SearchRecords(countQuery);
			// Reads the count that SearchRecords is expected to fill in on the query's metadata
			// object.
			return countQuery.QueryMetaData.Count > 0;
		}
		Logger.LogDebug("Failed to find direct match to filter column");
		if (!(await FallbackMatchAnyColumn(item)))
		{
			Logger.LogWarning("Failed to find matching column path: " + FilterColumnValue.FilterColumnPath.ToDisplayPath() + " for " + FilterColumnValue.FilterRecord?.Name);
			return false;
		}
		return true;
	}

	/// <summary>
	/// True only for link trait data whose values include the filter record's id.
	/// </summary>
	private bool MatchesFilterForm(Record filterRecord, (RecordDataColumnHeader Header, RecordData ColumnData) columnData)
	{
		RecordData<LinkTraitData> recordData = columnData.ColumnData as RecordData<LinkTraitData>;
		if (recordData != null && recordData.TraitData.Values.Contains(filterRecord.Id))
		{
			return true;
		}
		return false;
	}

	private bool IsFilterColumnTraitData(RecordData t)
	{
		return t.Trait.Id == FilterColumnValue.FilterColumnPath.First?.Trait.Id;
	}

	private bool MatchesFilterRecord((RecordDataColumnHeader Header, RecordData ColumnData) t)
	{
		return MatchesFilterForm(FilterRecord, t);
	}

	/// <summary>
	/// A header matches when its trait path equals the filter path's. If it does not, its trait id
	/// is compared with the trait of the filter path's last step.
	/// </summary>
	private bool MatchesFilterColumnHeader(RecordDataColumnHeader h)
	{
		if (!(h.Path?.TraitPath == FilterColumnValue.FilterColumnPath.TraitPath))
		{
			if (h.Trait != null)
			{
				return ((GalsanexObject)h.Trait)?.Id == FilterColumnValue.FilterColumnPath.Last?.Trait.Id;
			}
			return false;
		}
		return true;
	}
}
