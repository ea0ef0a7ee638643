/*
 * Keys and extension helpers for custom metadata on records and record types. The recurrence
 * pattern, end date and source are each stored under one of the constant keys. Each action has two
 * overloads: one returns a Record and one updates a MutableRecord in place. The mutable overloads
 * apply the change to an immutable snapshot, then copy the resulting custom metadata back,
 * creating a RecordMetaData when none exists. The icon and workspace helpers return modified
 * copies.
 */
using System;
using Ical.Net.DataTypes;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Model;

public static class ReservedMetaData
{
   public const string IconKey = "ico";
    public const string ShpProjection = ".prj";

   /// <summary>
   /// The three recurrence keys below are the ones this file reads and writes.
   /// </summary>
   public const string RecurrancePattern = "recur_pattern";
   public const string RecurranceEnd = "recur_end";
   public const string RecurrenceSourceId = "recur_src";

   public static StyleMetaData UpdateIconForGeometry(this StyleMetaData styleMetaData, GeoSpatialValueTypes geometryType)
   {
       // Point, Heatmap and any unlisted geometry type share the globe icon, and Default gets the
       // selection tool. A copy is returned and the input is left as it was.
       switch (geometryType)
       {
           case GeoSpatialValueTypes.Point:
               return styleMetaData with { Icon = (int)AppIcon.GlobeModel2D };
           case GeoSpatialValueTypes.Heatmap:
               return styleMetaData with { Icon = (int)AppIcon.GlobeModel2D };
           case GeoSpatialValueTypes.Line:
               return styleMetaData with { Icon = (int)AppIcon.Polyline3 };
           case GeoSpatialValueTypes.Polygon:
               return styleMetaData with { Icon = (int)AppIcon.AreaChart };
           case GeoSpatialValueTypes.Default:
               return styleMetaData with { Icon = (int)AppIcon.SelectionTool };
           default:
               return styleMetaData with { Icon = (int)AppIcon.GlobeModel2D };
       }
   }

    /// <summary>
    /// Adds the recurrence pattern to the record. If pattern is null it is removed effectively
    /// making the record no longer recur.
    /// </summary>
    public static Record AddRecurrancePattern(this Record record, RecurrencePattern? pattern)
   {
       // Stores the pattern's string form; a null pattern passes null as the value.
       return record.WithCustomMetaData(RecurrancePattern, pattern?.ToString());
   }

   /// <summary>
   /// Gets the recurrence pattern from the record
   /// </summary>
   public static RecurrencePattern? GetRecurrancePattern(this MutableRecord record)
   {
       // Reads through an immutable snapshot, so the mutable record itself is not changed.
       return record.ToImmutableObject().GetCustomMetaData<RecurrencePattern?>(RecurrancePattern);
   }

   public static void AddRecurrancePattern(this MutableRecord record, RecurrencePattern pattern)
   {
       var formData = record.ToImmutableObject().WithCustomMetaData(RecurrancePattern, pattern);
       // The record's existing metadata is kept and only CustomMetaData is replaced; a record
       // without metadata gets a new RecordMetaData first.
       record.MetaData = (record.MetaData ?? new RecordMetaData()) with { CustomMetaData = formData.MetaData?.CustomMetaData };
   }

   /// <summary>
   /// Gets the recurrence pattern from the record
   /// </summary>
   public static RecurrencePattern? GetRecurrancePattern(this Record record)
   {
       return record.GetCustomMetaData<RecurrencePattern?>(RecurrancePattern);
   }

    /// <summary>
    /// Adds the recurrence end date to the record.
    /// </summary>
    public static Record AddRecurranceEnd(this Record record, DateTime? endDate)
    {
        return record.WithCustomMetaData(RecurranceEnd, endDate);
    }

    /// <summary>
    /// Gets the recurrence end date from the record.
    /// </summary>
    /// <returns>Returns null if the recurrence never ends</returns>
    public static DateTime? GetRecurranceEnd(this Record formData)
    {
        return formData.GetCustomMetaData<DateTime?>(RecurranceEnd);
    }

    public static void AddRecurranceEnd(this MutableRecord record, DateTime? endDate)
    {
        var formData = record.ToImmutableObject().WithCustomMetaData(RecurranceEnd, endDate);
        // Here the snapshot's metadata, not the record's own, is the base the custom metadata is
        // copied onto.
        record.MetaData = (formData.MetaData ?? new RecordMetaData()) with { CustomMetaData = formData.MetaData?.CustomMetaData };
    }

    /// <summary>
    /// Gets the recurrence end date from the record.
    /// </summary>
    /// <returns>Returns null if the recurrence never ends</returns>
    public static DateTime? GetRecurranceEnd(this MutableRecord record)
    {
        return record.ToImmutableObject().GetCustomMetaData<DateTime?>(RecurranceEnd);
    }

    public static Record AddRecurranceSource(this Record record, DateTimeTraitData source)
    {
        // Only the trait data's Id is stored, not its date value.
        return record.WithCustomMetaData(RecurrenceSourceId, source.Id);
    }

    public static void AddRecurranceSource(this MutableRecord editRecord, DateTimeTraitData source)
    {
        var record = editRecord.ToImmutableObject().AddRecurranceSource(source);
        // The result's metadata, or a new one, is written back together with its custom metadata.
        editRecord.MetaData = (record.MetaData ?? new RecordMetaData()) with { CustomMetaData = record.MetaData?.CustomMetaData };
    }


    public static RecordType AddDefaultWorkspace(this RecordType recordType, WorkspaceType? type)
   {
       // Missing metadata is created and a null type clears the workspace; `with` returns a copy
       // and the passed record type is left as it was.
       recordType = recordType with
       {
           MetaData = (recordType.MetaData ?? new RecordTypeMetaData()) with
           {
               Workspace = type
           }
       };
       return recordType;
   }
}
