using System;
using Galsanex.Model;
using Galsanex.Storage.Model;

namespace Galsanex.Storage;

/// <summary>
/// How <see cref="GenericSqliteDataStorage"/> names things in a plain SQLite file: a record is
/// "&lt;recordTypeId&gt;_&lt;rowId&gt;" (the record type is the table), a trait is "&lt;name&gt;_&lt;SQLite type&gt;"
/// (its column is the name), trait data is "&lt;recordId&gt;:&lt;recordTypeTraitId&gt;", and the extended
/// record data of a table lives in the table "galsanex_&lt;table&gt;" and the view "galsanex_&lt;table&gt;_view".
/// </summary>
public static class IdConventions
{
    private const string TraitDataSeparator = ":";
    private const string ExtendedTablePrefix = "galsanex_";
    private const string ViewPostfix = "_view";

    public static string GetRecordId(RecordType recordType, long rowId) => GetRecordId(recordType.Id, rowId);

    public static string GetRecordId(string recordTypeId, long rowId) => recordTypeId + "_" + rowId;

    public static string GetRecordTypeIdFromRecordId(string recordId) =>
        recordId.LastIndexOf('_') is var i and >= 0 ? recordId[..i] : recordId;

    /// <summary>
    /// The row id of a record id, or null when the id does not end in "_&lt;number&gt;".
    /// </summary>
    public static long? GetRowIdFromRecordId(string recordId) =>
        recordId.LastIndexOf('_') is var i and >= 0 && long.TryParse(recordId[(i + 1)..], out var rowId) ? rowId : null;

    public static long GetRowIdFromRecord(Record record) =>
        GetRowIdFromRecordId(record.Id) ?? throw new FormatException("Record id has no row id: " + record.Id);

    public static string GetTraitId(Trait trait) => trait.Name + "_" + trait.DataType.ToSqliteDataType(trait.ValueType);

    public static string ToColumnName(Trait trait) => ToColumnName(trait.Id, trait.DataType.ToSqliteDataType(trait.ValueType));

    /// <summary>
    /// The column of a trait id: the id without its "_&lt;SQLite type&gt;" ending.
    /// </summary>
    public static string ToColumnName(string traitId, string sqliteDataType) =>
        traitId.EndsWith("_" + sqliteDataType, StringComparison.Ordinal) ? traitId[..^(sqliteDataType.Length + 1)] : traitId;

    public static string GetTraitDataId(string recordId, RecordTypeTrait recordTypeTrait) => GetTraitDataId(recordId, recordTypeTrait.Id);

    public static string GetTraitDataId(string recordId, string recordTypeTraitId) => recordId + TraitDataSeparator + recordTypeTraitId;

    public static string GetRecordIdFromTraitDataId(string traitDataId) =>
        traitDataId.IndexOf(TraitDataSeparator, StringComparison.Ordinal) is var i and >= 0 ? traitDataId[..i] : traitDataId;

    public static string GetExtendedRecordTableName(this RecordType recordType) => ExtendedTablePrefix + recordType.Id;

    public static string GetExtendedRecordViewTableName(this RecordType recordType) => ExtendedTablePrefix + recordType.Id + ViewPostfix;
}
