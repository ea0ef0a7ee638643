/*
 * Describes a CSV file as an import source: the header row becomes the field list, and each
 * non-blank data row becomes a record whose typed values are parsed on request. The field list is
 * built once, lazily, on first await. With auto-import on, each column's data type is guessed by
 * scanning that column's values. A name-to-position map is built from the finished field list and
 * is used to look up values within a row's list of strings. Records keep only their raw strings
 * and hand every lookup back to the source, so the source must outlive its records.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using LorroMex.IO; using DorneBex.Core.IO;
using LorroMex.Logging;
using GARRINIX.Geometry;
using Newtonsoft.Json;
using Nito.AsyncEx;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitValueTypes;
using Galsanex.ViewModel;

namespace Galsanex.Data.Import
{
    public class CsvImportableSource : ImportableSource
    {
        /// <summary>
        /// Field list computed once on first await and shared by GetFields, GetRecords, the index
        /// map and per-value lookups; with auto-import it rereads the file once per column.
        /// </summary>
        private readonly AsyncLazy<IReadOnlyList<ImportableField>> _fields;
        /// <summary>
        /// Maps each field name to its column position; it relies on _fields holding unique names,
        /// which the header pass ensures, so ToDictionary never meets a duplicate key.
        /// </summary>
        private readonly AsyncLazy<Dictionary<string, int>> _fieldToIndex;
        private readonly FilePath _filePath;
        private readonly StyleMetaData _styleMetadata;
        /// <summary>
        /// The descriptor keeps the file name with its extension as the name and the extension-free
        /// name as the display text; unnamed rows in GetRecords reuse that name.
        /// </summary>
        public CsvImportableSource(FilePath filePath, bool isAutoImport, ILogger logger) : base(logger)
        {
            _filePath = filePath;
            Descriptor = new ImportableSourceDescriptor(_filePath.Name, _filePath.NameWithoutExtension, "Imported from " + _filePath.Name);
            _fields = new AsyncLazy<IReadOnlyList<ImportableField>>(async () =>
            {
                Int32 emptyFieldNumber = 1;
                Dictionary<String, Int32> fieldCount = new Dictionary<String, Int32>();
                HashSet<String> usedNames = new HashSet<String>();
                Int32 index = 0;
                // Headers are processed in order, so the captured index counter matches each
                // header's column position when it is passed to the type scan.
                var allFields = await AsyncCsvImporter.ReadHeaderAsync((String)_filePath).Select<String, ImportableField>(async (h, _) =>
                {
                    // Parse CSV column name
                    if (String.IsNullOrEmpty(h))
                    {
                        // Empty headers are numbered on their own counter ("Unknown 1", "Unknown
                        // 2") and never enter the case-insensitive repeat count.
                        h = $"Unknown {emptyFieldNumber++}";
                    }
                    else
                    {
                        // A case-insensitive repeat gets the next count appended while keeping its
                        // own spelling: "Id", "ID" become "Id", "ID 2".
                        String hLowered = h.ToLowerInvariant();
                        if (fieldCount.TryGetValue(hLowered, out var count))
                        {
                            h = $"{h} {++count}";
                            fieldCount[hLowered] = count;
                        }
                        else
                        {
                            fieldCount[hLowered] = 1;
                        }
                    }

                    // This loop resolves clashes the counting misses. Headers "A", "A", "A 2"
                    // first become "A", "A 2", "A 2", and the third then becomes "A 2 2". The set
                    // compares case-sensitively.
                    String baseName = h;
                    Int32 suffix = 1;
                    while (!usedNames.Add(h))
                    {
                        h = $"{baseName} {++suffix}";
                    }

                    DataType type = default;
                    Int32? format = null;
                    ImportableFieldMetaData? metaData = null;
                    // Without auto-import the type stays at its default, with no format and no
                    // metadata.
                    if (isAutoImport)
                    {
                        (type, format, metaData) = await DetermineCsvColumnDataType(index, (String)_filePath);
                    }
                    index++;

                    return new ImportableField(h, h, type, format, String.Empty)
                    {
                        MetaData = metaData
                    };
                }).ToListAsync().ConfigureAwait(false);
                return allFields;
            });
            // Positions follow the final field order, which is the header column order.
            _fieldToIndex = new AsyncLazy<Dictionary<String, Int32>>(async () =>
            {
                var fields = await _fields;
                int index = 0;
                return fields.ToDictionary(x => x.Name, _ => index++);
            });
            // Each source instance gets one randomly chosen colour, which GetStyle returns
            // unchanged on every call.
            _styleMetadata = new StyleMetaData(68, SelectableIconsAndColors.GetRandomColor().HexColor);
        }
        #region Auto Fields
        /// <summary>
        /// Reads every record, keeps a count of each distinct value in the column and drops any
        /// candidate sub-type a value fails. Scanning stops after a row that leaves no candidates.
        /// It also stops after a row, past row 1000, that leaves exactly one type with one
        /// sub-type.
        /// </summary>
        private static async Task<(DataType type, Int32? format, ImportableFieldMetaData? metaData)> DetermineCsvColumnDataType(Int32 index, String filepath)
        {
            // Each type starts with a list of sub-type values. A type is removed only when its
            // list becomes empty, so Date survives while either of its two entries still passes.
            Dictionary<DataType, List<Int32>> typeCandidates = new Dictionary<DataType, List<Int32>>
            {
                { DataType.Bool, new List<int> {0} },
                { DataType.Number, new List<int> {0} },
                { DataType.Decimal, new List<int> {0} },
                { DataType.GeoSpatial, new List<int> {(Int32) GeoSpatialValueTypes.Point} },
                { DataType.Date, new List<int> {2, 0} },
                { DataType.String, new List<int> {(Int32) StringValueTypes.SelectList} }
            };
            // Empty strings are counted like any other value; later rules use that count to decide
            // whether a column is mostly blank.
            var distinctValues = new Dictionary<String, Int32>();
            Int32 totalValues = 0;
            await foreach (var row in AsyncCsvImporter.ReadRecordsAsync(filepath))
            {
                totalValues++;
                var fields = await row.ToListAsync().ConfigureAwait(false);
                // Rows too short to reach this column still increase totalValues, which feeds the
                // select-list ratios below.
                if (fields.Count == 0 || fields.Count <= index) continue;
                var value = fields[index];
                Int32 count = 0;
                if (distinctValues.ContainsKey(value))
                {
                    count = distinctValues[value];
                }
                // The value is counted before the checks, so the select-list and geospatial rules
                // already include it.
                distinctValues[value] = ++count;
                // Identify potential field
                foreach (var pair in typeCandidates.ToArray())
                {
                    // A copy of the list is iterated so that failed sub-types can be removed from
                    // the live list in the same pass.
                    foreach (var type in pair.Value.ToArray())
                    {
                        if (!SatisfiesTypeRequirement(value, pair.Key, type, distinctValues))
                        {
                            pair.Value.Remove(type);
                            if (pair.Value.Count == 0)
                            {
                                typeCandidates.Remove(pair.Key);
                                if (typeCandidates.Count == 0)
                                    break;
                            }
                        }
                    }
                }
                // Best guess
                if ((typeCandidates.Count == 1 && typeCandidates.First().Value?.Count == 1 && totalValues > 1000) ||
                    typeCandidates.Count == 0)
                    break;
            }

            // With one distinct value or none, nothing is inferred and the column becomes plain
            // text.
            if (typeCandidates.Count > 0 && distinctValues.Count > 1)
            {
                var candidate = typeCandidates.First();
                // change to text if empty
                if (candidate.Key == DataType.Bool && distinctValues.ContainsKey(String.Empty) && distinctValues.Count <= 2)
                {
                    // A Bool column whose only distinct values are one literal and the empty
                    // string, such as "true" and "", becomes text if Bool is the only candidate
                    // left; otherwise the next candidate is used.
                    if (typeCandidates.Count == 1)
                    {
                        return (DataType.String, null, null);
                    }

                    typeCandidates.Remove(DataType.Bool);
                    candidate = typeCandidates.First();
                }

                // change to seletc list
                ImportableFieldMetaData? metaData = null;
                // The select-list sub-type is still present only if the column never reached 50
                // distinct values.
                if (candidate.Key == DataType.String && candidate.Value.FirstOrDefault() == (Int32) StringValueTypes.SelectList)
                {
                    // Plain text wins when values are too varied, the sample is too small, blanks
                    // dominate or there are too few distinct values. For example, 30 distinct
                    // values in 50 rows gives 60 ≥ 50, so the column stays text. In 100 rows, 81
                    // blanks exceed 100 / 1.25 = 80, which also keeps it text.
                    if (distinctValues.Count * 2 >= totalValues ||
                        (totalValues < 10) ||
                        (distinctValues.ContainsKey(String.Empty) &&
                         distinctValues[String.Empty] > totalValues / 1.25) ||
                        distinctValues.Count <= 2)
                    {
                        return (DataType.String, null, null);
                    }

                    // The select-list options are the non-empty distinct values, and users may add
                    // further items.
                    metaData = new ImportableFieldMetaData
                    {
                        SelectListOptions = new SelectListOptions {UserCanAdd = true},
                        SelectListItems = distinctValues.Keys
                            .Where(k => !String.IsNullOrEmpty(k))
                            .Select(v => new SelectListItem(v)).ToArray()
                    };
                }

                // The first remaining candidate in the dictionary's enumeration is returned,
                // together with its first remaining sub-type.
                return (candidate.Key, candidate.Value.FirstOrDefault(), metaData);
            }

            return (DataType.String, null, null);
        }
        /// <summary>
        /// Checks one value against one candidate sub-type. Number, Decimal, Bool and GeoSpatial
        /// accept an empty value, but Date does not, so a single blank cell rules out Date.
        /// </summary>
        private static Boolean SatisfiesTypeRequirement(String value, DataType dataType, Int32 valueType, Dictionary<String, Int32> distinctValues)
        {
            switch (dataType)
            {
                // The value itself is ignored here; only the distinct-value count matters.
                case DataType.String when (StringValueTypes) valueType == StringValueTypes.SelectList:
                    return distinctValues.Count < 50;
                case DataType.Number:
                    // Int64.TryParse and Double.TryParse use the current culture, so the result
                    // depends on the machine's locale.
                    return String.IsNullOrEmpty(value) || Int64.TryParse(value, out _);
                case DataType.Decimal:
                    return String.IsNullOrEmpty(value) || Double.TryParse(value, out _);
                case DataType.Bool:
                    return String.IsNullOrEmpty(value) || Boolean.TryParse(value, out _);
                case DataType.Date:
                    return DateTime.TryParse(value, out _);
                case DataType.GeoSpatial:
                    try
                    {
                        if (String.IsNullOrEmpty(value)) return true;
                        var pnt = MappedImportablePoint.ParseFullLocation(value, null);
                        if (pnt is null) return false;
                        // Once two or more distinct values exist, at least one of them must
                        // contain the culture's decimal separator or a degree sign. Otherwise a
                        // column of plain integers could pass as points.
                        if (distinctValues.Count > 1)
                            return distinctValues.Keys.Any(k => k.Contains(NumberFormatInfo.CurrentInfo.NumberDecimalSeparator) || k.Contains('°'));
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                default:
                    return false;
            }
        }
        #endregion Auto Fields
        #region ImportableSource Implementation
        public override ImportableSourceDescriptor Descriptor { get; }
        public override SpatialReferenceConfigurability SpatialReferenceConfigurability => SpatialReferenceConfigurability.UserDefined;
        public void Dispose() { }

        public override async Task<IReadOnlyList<ImportableField>> GetFields()
        {
            return await _fields;
        }

        public override Task<IReadOnlyDictionary<String, Object>> GetMetadata()
        {
            return Task.FromResult<IReadOnlyDictionary<String, Object>>(System.Collections.Immutable.ImmutableDictionary<String, Object>.Empty);
        }

        public override async IAsyncEnumerable<IImportableRecord> GetRecords()
        {
            Int32 rowNumber = 0;
            // Rows are named from the name column only when the header contains one; otherwise
            // they get the source name plus a counter.
            // The column is matched by name ignoring case, so its value is read under the header's own spelling.
            var nameField = (await _fields).FirstOrDefault(f => ImportableField.NameField.MatchesName(f.Name));
            Boolean isRowNumber = nameField is not null;
            await foreach (var row in AsyncCsvImporter.ReadRecordsAsync((String)_filePath))
            {
                List<String> fieldValues = await row.ToListAsync().ConfigureAwait(false);
                // Rows whose values are all blank or whitespace yield no record and do not advance
                // rowNumber.
                if (fieldValues.All(String.IsNullOrWhiteSpace))
                {
                    continue;
                }

                // The fallback names count only yielded rows, starting at 0. For a file named
                // "pts.csv" they run "pts.csv 0", "pts.csv 1", and so on.
                var name = $"{Descriptor.Name} {rowNumber}";
                if (isRowNumber)
                {
                    // Value, not DisplayValue, is used. If the name column is a select list, the
                    // record name is the matching item's Id when one exists.
                    var nameVal = await GetFieldValue(nameField!.Name, fieldValues);
                    if (!String.IsNullOrEmpty(nameVal?.Value))
                    {
                        name = nameVal.Value;
                    }
                }

                yield return new CsvImportableRecord(this, name, fieldValues);

                rowNumber++;
            }
        }

        /// <summary>
        /// Counts every record the reader yields, including the all-blank rows that GetRecords
        /// skips.
        /// </summary>
        public override async Task<Int32> GetRecordCount()
        {
            Int32 rowNumber = 0;
            await foreach (var row in AsyncCsvImporter.ReadRecordsAsync((String)_filePath))
            {
                await row.AnyAsync();
                rowNumber++;
            }
            return rowNumber;
        }
        public override Task<StyleMetaData?> GetStyle()
        {
            return Task.FromResult<StyleMetaData?>(_styleMetadata);
        }
        #endregion ImportableSource Implementation
        /// <summary>
        /// Looks up the position by exact name; throws for an unknown name and returns null when
        /// this row is too short. For select-list text fields, Value becomes the item's Id while
        /// DisplayValue keeps the raw text.
        /// </summary>
        internal async Task<ParsedFieldValue<String>?> GetFieldValue(String name, IReadOnlyList<String> rowValues)
        {
            var index = await GetIndexForField(name).ConfigureAwait(false);
            if (index < 0) throw new ArgumentOutOfRangeException("The requested field was not found");
            if (index > rowValues.Count - 1)
            {
                return null;
            }

            var stringValue = rowValues[index];
            String displayValue = stringValue;
            var field = await GetSourceField(index);
            if (field is not null)
            {
                if (field.DataType == DataType.String)
                {
                    if (field.DataValueType == (Int32?) StringValueTypes.SelectList && field.MetaData is not null)
                    {
                        stringValue = GetSelectListValueId(field, displayValue);
                    }
                }
            }

            return new ParsedFieldValue<String>(stringValue, displayValue);
        }
        /// <summary>
        /// Returns null when the position is past the end of the field list.
        /// </summary>
        private async Task<ImportableField?> GetSourceField(Int32 index)
        {
            ImportableField? field = default;
            var fields = await _fields;
            if (fields.Count > index)
                field = fields[index];
            return field;
        }
        /// <summary>
        /// Matching compares the item text with an exact, case-sensitive string comparison. Text
        /// with no matching item is returned unchanged as its own Id.
        /// </summary>
        private static String GetSelectListValueId(ImportableField field, String displayValue)
        {
            var id = field.MetaData?.SelectListItems?.FirstOrDefault(i => i.Text == displayValue)?.Id;
            return id ?? displayValue;
        }
        /// <summary>
        /// Returns -1 for an unknown name; GetFieldValue turns that into an exception.
        /// </summary>
        private async Task<Int32> GetIndexForField(String name)
        {
            var dictionary = await _fieldToIndex;
            return dictionary.TryGetValue(name, out var index) ? index : -1;
        }

        /// <summary>
        /// Always reports no validation error.
        /// </summary>
        public override Task<ImportableSourceValidationError?> ValidateSource()
        {
            return  Task.FromResult<ImportableSourceValidationError?>(null);
        }

        /// <summary>
        /// Holds one row's raw strings and a reference to its source. Every typed getter resolves
        /// through the source's field map and select-list handling.
        /// </summary>
        private sealed class CsvImportableRecord : ParsedFieldImportableRecord
        {
            private readonly IReadOnlyList<String> _fieldValues;
            private readonly CsvImportableSource _source;
            public CsvImportableRecord(CsvImportableSource source, String recordName, IReadOnlyList<String> fieldValues)
            {
                _source = source;
                _fieldValues = fieldValues;
                Descriptor = new ImportableRecordDescriptor(recordName, recordName, null, source.Descriptor);
            }

            public sealed override ImportableRecordDescriptor Descriptor { get; }

            /// <summary>
            /// Yields exactly one item, which is null when the row is too short for this column.
            /// </summary>
            public override async IAsyncEnumerable<ParsedFieldValue<String>?> GetString(String name)
            {
                ParsedFieldValue<String>? field = await GetFieldValue(name);
                yield return field;
            }

            /// <summary>
            /// A missing or empty value yields an empty sequence rather than a null item.
            /// </summary>
            public override async IAsyncEnumerable<ParsedFieldValue<Int64>?> GetNumber(String name)
            {
                var value = await GetFieldValue(name).ConfigureAwait(false);
                if (String.IsNullOrEmpty(value?.Value)) yield break;

                // A value that is present but cannot be parsed aborts the enumeration with
                // ImportException.
                if (!ParsedFieldValue.TryParseNumber(value.Value, out var result)) throw new ImportException("The value was not a number");
                yield return result;
            }

            public override async IAsyncEnumerable<ParsedFieldValue<Double>?> GetDecimal(String name)
            {
                var value = await GetFieldValue(name).ConfigureAwait(false);
                if (String.IsNullOrEmpty(value?.Value)) yield break;

                if (!ParsedFieldValue.TryParseDecimal(value.Value, out var result)) throw new ImportException("The value was not a decimal");
                yield return result;
            }

            /// <summary>
            /// Unlike the sequence getters, a missing or empty value here returns null; unparsable
            /// text throws ImportException.
            /// </summary>
            public override async Task<ParsedFieldValue<Boolean>?> GetBoolean(String name)
            {
                var value = await GetFieldValue(name).ConfigureAwait(false);
                if (String.IsNullOrEmpty(value?.Value)) return null;

                if (!ParsedFieldValue.TryParseBool(value.Value, out var result)) throw new ImportException("The value was not a boolean");
                return result;
            }

            public override async IAsyncEnumerable<ParsedFieldValue<DateTime>?> GetDateTime(String name)
            {
                var value = await GetFieldValue(name).ConfigureAwait(false);
                if (String.IsNullOrEmpty(value?.Value)) yield break;

                if (!ParsedFieldValue.TryParseDateTime(value.Value, out var result)) throw new ImportException("The value was not a date/time");
                yield return result;
            }

            /// <summary>
            /// Unlike the type scan, which passes null, this parse is given the source's spatial
            /// services.
            /// </summary>
            public override async IAsyncEnumerable<ImportableGeometry?> GetGeometry(String name)
            {
                var value = await GetFieldValue(name).ConfigureAwait(false);

                // A null value here, from a row too short to hold this column, produces a null
                // geometry.
                var pnt = value is null ? null : MappedImportablePoint.ParseFullLocation(value.Value, _source.SpatialServices);
                if (pnt is null)
                {
                    yield return null;
                    yield break;
                }

                // The parsed point is stored as JSON, together with the bounds it reports.
                var gm = new ImportableGeometry(GeoSpatialValueTypes.Point, JsonConvert.SerializeObject(pnt), pnt.GetBounds());
                yield return gm;
            }
            
            public override Task<StyleMetaData?> GetStyle()
            {
                return Task.FromResult<StyleMetaData?>(null);
            }
            /// <summary>
            /// All typed getters come through here, so they share the source's unknown-name
            /// exception and short-row null.
            /// </summary>
            private Task<ParsedFieldValue<String>?> GetFieldValue(String name)
            {
                return _source.GetFieldValue(name, _fieldValues);
            }

        }
    }
}
