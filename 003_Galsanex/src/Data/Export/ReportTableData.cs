/*
 * Holds the rows of one report table under a shared list of column headers, orders those rows, and
 * records which columns carry any value. Rows must be built against this table's own header list
 * instance. That lets MergeTable grow the header in place and then rebuild every affected row.
 * Sort removes duplicate rows and orders them by the chosen option or by the first column, and
 * while comparing it flags each column that has a non-blank value in some row. Columns left
 * without data get weight zero; HasData reads these flags and runs a default Sort first if none
 * exist yet.
 */
using Galsanex.Model;
using Galsanex.ViewModel;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Galsanex.Data.Export;

public class ReportTableData
{
    /// <summary>
    /// A mutable holder, so CheckForData can set a column's flag while iterating the dictionary by
    /// changing the value object instead of the entry.
    /// </summary>
    private class BooleanRef
    {
        public bool HasData { get; set; }
    }

    /// <summary>
    /// Null until the first Sort on a non-empty header; holds one flag per distinct column.
    /// </summary>
    private Dictionary<RecordDataColumnHeader, BooleanRef>? _hasData;
    private List<ReportRowData> _rowData;
    private readonly List<RecordDataColumnHeader> _tableHeader;

    public ReportTableData(RecordType tableType, IReadOnlyList<RecordDataColumnHeader> header)
    {
        // Copied so this table owns its header list. Rows share this instance, and both MergeTable
        // and Sort modify it.
        _tableHeader = new List<RecordDataColumnHeader>(header);
        TableType = tableType;
        _rowData = new List<ReportRowData>();
    }

    public RecordType TableType { get; }

    public IList<ReportRowData> RowData => _rowData;

    public IList<string> DisplayHeader => TableHeader.Select(h => h.Text).ToList();

    public IReadOnlyList<RecordDataColumnHeader> TableHeader => _tableHeader;

    public void AddRow(ReportRowData row)
    {
        // This is a reference comparison. A row built with an equal but separate list is still
        // rejected, so rows must be created with this table's TableHeader.
        if (row.Headers != TableHeader)
        {
            throw new InvalidOperationException("The row being added has a different header than the table header");
        }

        _rowData.Add(row);
    }

    public double GetWeight(int headerIndex) => TableHeader[headerIndex].Weight;

    /// <summary>
    /// The first call sorts the rows with default options, which reorders RowData. Returns false
    /// for a header not in the table, or when the header is empty, since Sort then leaves the flags
    /// null.
    /// </summary>
    public bool HasData(RecordDataColumnHeader header)
    {
        if (_hasData == null)
        {
            Sort();
        }

        return (_hasData?.ContainsKey(header) ?? false) && _hasData[header].HasData;
    }

    public void Sort(SortOption? sortOption = null, bool descending = false)
    {
        if (TableHeader.Count == 0)
        {
            return;
        }

        RecordDataColumnHeader firstHeader = TableHeader.First();

        // Determine which columns have any data at all
        _hasData = TableHeader.Distinct().ToDictionary(t => t, _ => new BooleanRef());
        // The dictionary keeps only distinct headers, so a smaller count means some header
        // repeats. Repeats are allowed unless a header that shares a trait path with another is
        // not a RelatedTrait column; headers with no path are not checked.
        if (_hasData.Count != TableHeader.Count)
        {
            if (TableHeader
                .Where(t => t.Path != null)
                .GroupBy(t => t.Path?.TraitPath)
                .Where(t => t.Count() > 1)
                .SelectMany(t => t)
                .Where(h => h.Type != RecordColumnHeaderType.RelatedTrait).Any())
            {
                throw new InvalidOperationException($"Table header for {TableType.Name} contains duplicated header columns.");
            }
        }

        // Null until the comparer first runs; it becomes true once a check finds every
        // still-unflagged column filled, and later comparisons then skip the checks. For columns A
        // and B: if a row has only A, A is flagged and the check returns false; a later row with B
        // flags B, returns true, and checking stops.
        bool? allColumnsHaveData = null;

        // distinctify rows
        _rowData = _rowData.Distinct().ToList();

        _rowData.Sort((r1, r2) =>
        {
            if (allColumnsHaveData == false || !allColumnsHaveData.HasValue)
            {
                allColumnsHaveData = CheckForData(r1, _hasData) || CheckForData(r2, _hasData);
            }

            if (sortOption.HasValue)
            {
                switch (sortOption.Value)
                {
                    case SortOption.Name:
                        int ret = NaturalSort.Compare(r1.RowKey.Name, r2.RowKey.Name);
                        if (descending)
                        {
                            return ret * -1;
                        }
                        else
                        {
                            return ret;
                        }

                    case SortOption.Created:
                        return (r1.RowKey.LocalCreated.CompareTo(r2.RowKey.LocalCreated)) * (descending ? -1 : 1);
                    case SortOption.Updated:
                        return (r1.RowKey.LocalUpdated.CompareTo(r2.RowKey.LocalUpdated)) * (descending ? -1 : 1);
                    case SortOption.RecordDate:
                        // If either row has no sort date, the comparison falls through to the
                        // first-column ordering below.
                        if (r1.SortDate != null && r2.SortDate != null)
                        {
                            return (r1.SortDate.Value.CompareTo(r2.SortDate.Value)) * (descending ? -1 : 1);
                        }

                        break;
                }
            }

            var traitData = r1.GetTraitData(firstHeader);
            var traitData2 = r2.GetTraitData(firstHeader);

            if (traitData != null && traitData2 != null
                && traitData.TraitData is DateTimeTraitData timedata)
            {
                DateTimeTraitData timedata2 = (DateTimeTraitData)traitData2.TraitData;
                // Compares the second row's date against the first's, so by default the latest
                // date comes first and descending puts the earliest first. The second row's value
                // is cast straight to date-time data.
                int ret = (timedata2.Value).CompareTo(timedata.Value);

                return ret * (descending ? -1 : 1);
            }

            if (firstHeader.Key == null)
            {
                // if there's no trait or it's a metadata trait, sometimes attempt to parse them to an actual date
                string timeStamp = r1.Row.First();
                string timeStamp2 = r2.Row.First();
                // Parsing is tried only when the first row's text is non-blank. As in the trait
                // case, dates compare reversed, latest first by default.
                if (!string.IsNullOrWhiteSpace(timeStamp) && DateTime.TryParse(timeStamp, out DateTime dt) &&
                    DateTime.TryParse(timeStamp2, out DateTime dt2))
                {
                    int res = dt2.CompareTo(dt);
                    return res * (descending ? -1 : 1);
                }
            }

            // Fallback when no date ordering applies: natural string order of the first column's
            // text, ascending by default.
            return NaturalSort.Compare(r1.Row.First(), r2.Row.First()) * (descending ? -1 : 1);
        });

        // With fewer than two rows the comparer never runs, so the single row, if there is one, is
        // checked here. With no rows every column stays flagged empty.
        if (!allColumnsHaveData.HasValue && _rowData.Count > 0)
        {
            CheckForData(_rowData[0], _hasData);
        }

        // Zeroes the weights of empty columns on the shared header objects, which GetWeight then
        // returns.
        foreach (KeyValuePair<RecordDataColumnHeader, BooleanRef> kvp in _hasData)
        {
            RecordDataColumnHeader header = kvp.Key;
            if (!kvp.Value.HasData)
            {
                int weight = 0;
                int headerIndex = _tableHeader.IndexOf(header);
                header.Weight = weight;
                _tableHeader[headerIndex] = header;
            }
        }
    }

    /// <summary>
    /// Looks only at columns not yet flagged. Returns true when every one of those is non-blank in
    /// this row.
    /// </summary>
    private static bool CheckForData(RecordRowData row, Dictionary<RecordDataColumnHeader, BooleanRef> hasData)
    {
        bool allHaveData = true;
        foreach (KeyValuePair<RecordDataColumnHeader, BooleanRef> columnHeader in hasData)
        {
            if (!columnHeader.Value.HasData)
            {
                string value = row[columnHeader.Key];
                if (!string.IsNullOrWhiteSpace(value))
                {
                    columnHeader.Value.HasData = true;
                }
                else
                {
                    allHaveData = false;
                }
            }
        }

        return allHaveData;
    }

    /// <summary>
    /// New headers are appended in the other table's order. Incoming rows are reused, not copied:
    /// each is switched to this table's header and its cells are rebuilt.
    /// </summary>
    public async Task MergeTable(ReportTableData table)
    {
        bool headerChanged = false;
        foreach (RecordDataColumnHeader header in table.TableHeader)
        {
            if (!TableHeader.Contains(header))
            {
                _tableHeader.Add(header);
                headerChanged = true;
            }
        }

        // Existing rows are rebuilt only when headers were added, so their cells line up with the
        // longer header.
        if (headerChanged)
        {
            foreach (ReportRowData row in _rowData)
            {
                row.UpdateHeader(TableHeader);
                await row.CreateRowAsync(false);
            }
        }

        foreach (ReportRowData rowData in table._rowData)
        {
            // Contains uses the same row equality that Sort's Distinct relies on. A row already
            // present is only logged.
            if (_rowData.Contains(rowData) == false)
            {
                rowData.UpdateHeader(TableHeader);
                await rowData.CreateRowAsync(false);

                _rowData.Add(rowData);
            }
            else
            {
                rowData.Logger.LogDebug(rowData.RowKey.Name + " was already in the table " + table.TableType?.Name);
            }
        }
    }
}
