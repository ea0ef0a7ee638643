/*
 * Resolves a RecordTypeTrait's effective settings, where the record type's own metadata or
 * override wins and the underlying Trait supplies the fallback. The name and description getters
 * treat an empty override as absent. The metadata getters fall back only when the record type's
 * value is null. The class also builds a RecordTypeTrait from a Trait and sorts form traits with
 * CompareTo.
 */
using System;
using System.Collections.Generic;
using LorroMex; using GARRINIX.Android;
using NetTopologySuite.Geometries;
using Galsanex.Storage;
using DorneBex.Core;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;

namespace Galsanex.Storage.Model;

public static class RecordTypeTraitExtensions
{
    public static string? GetTraitName(this RecordTypeTrait recordTypeTrait)
    {
        // Only this method accepts a null RecordTypeTrait. The other getters dereference it
        // directly.
        if (recordTypeTrait == null)
            return null;
        if (!string.IsNullOrEmpty(recordTypeTrait.MetaData?.NameOverride))
            return recordTypeTrait.MetaData.NameOverride;
        return recordTypeTrait.Trait.Name;
    }

    public static RelationshipMetaData? GetRelationshipMetaData(this RecordTypeTrait recordTypeTrait)
    {
        // Falls back only on a null value, so a record type's metadata object always shadows the
        // trait's, whatever its content.
        return recordTypeTrait.MetaData?.RelationshipMetaData ?? recordTypeTrait.Trait.MetaData?.RelationshipMetaData;
    }

    public static DefaultValueMetaData? GetDefaultValueMetaData(this RecordTypeTrait recordTypeTrait)
    {
        return recordTypeTrait.MetaData?.DefaultValue ?? recordTypeTrait.Trait.MetaData?.DefaultValue;
    }
    
    public static DefaultValueMetaData? GetDefaultValueMetaData(this MutableRecordTypeTrait recordTypeTrait)
    {
        return recordTypeTrait.MetaData?.DefaultValue ?? recordTypeTrait.Trait.MetaData?.DefaultValue;
    }

    public static DateTraitMetaData? GetDateMetaData(this RecordTypeTrait recordTypeTrait)
    {
        return recordTypeTrait.MetaData?.DateMetaData ?? recordTypeTrait.Trait.MetaData?.DateMetaData;
    }

    public static DateTraitMetaData? GetDateMetaData(this MutableRecordTypeTrait recordTypeTrait)
    {
        return recordTypeTrait.MetaData?.DateMetaData ?? recordTypeTrait.Trait.MetaData?.DateMetaData;
    }
    
    public static string? GetRelationshipRecordTypeId(this RecordTypeTrait recordTypeTrait)
    {
        return recordTypeTrait.RelatedRecordTypeId ?? recordTypeTrait.Trait.RelatedRecordTypeId;
    }

    public static string? GetDescription(this RecordTypeTrait recordTypeTrait)
    {
        if (!string.IsNullOrEmpty(recordTypeTrait.MetaData?.DescriptionOverride))
            return recordTypeTrait.MetaData.DescriptionOverride;
        
        return recordTypeTrait.Trait.Description;
    }
    
    public static RecordTypeTrait ToRecordTypeTrait(this Trait trait, RecordType recordType, int? sortOrder = null, bool isSummaryItem = false, bool isRequired = false, string? relatedRecordTypeId = null, RecordTypeTraitMetaData? meta = null)
    {
        // A missing trait and a trait with a null Id both raise the same exception. The same holds
        // for recordType.
        if (trait?.Id == null)
            throw new ArgumentNullException(nameof(trait), "Trait ID must be set");
        if (recordType?.Id == null)
            throw new ArgumentNullException(nameof(recordType));
        
        // A supplied meta is copied with Label and Required overwritten. Passing meta with
        // Required true and isRequired false yields Required false.
        return new RecordTypeTrait(recordType, trait) { SortOrder = sortOrder,
        MetaData = meta != null ? meta with { Label = isSummaryItem, Required = isRequired } : new RecordTypeTraitMetaData {Label = isSummaryItem, Required = isRequired},
        RelatedRecordTypeId = relatedRecordTypeId };
    }

    public static void SortFormTraits(this List<RecordTypeTrait> formTraits)
    {
        // List.Sort is not stable, so traits that compare equal may swap places.
        formTraits.Sort((t1, t2) => t1.CompareTo(t2));
    }

    /// <summary>
    /// Non-subsection traits always sort before subsections. Among traits of the same kind, a trait
    /// with a SortOrder ranks ahead of one without. When only one has one, a difference in Required
    /// is checked first.
    /// </summary>
    public static int CompareTo(this RecordTypeTrait t1, RecordTypeTrait t2)
    {
        if (t1.Trait.IsSubsection())
        {
            if (!t2.Trait.IsSubsection())
                return 1;
        }
        else if (t2.Trait.IsSubsection())
        {
            return -1;
        }
        
        if (t1.SortOrder != null)
        {
            if (t2.SortOrder != null)
            {
                return t1.SortOrder.Value.CompareTo(t2.SortOrder.Value);
            }
            // Here only t1 has a SortOrder. It still loses if t2 is required and t1 is not.
            if (t2.Required && !t1.Required)
            {
                return 1;
            }
            return -1;
        }
        // Here t1 has no SortOrder. A t1 that is required and has no order still precedes an
        // unrequired t2 with order 5.
        if (t1.Required && !t2.Required)
        {
            return -1;
        }
        if (t2.Required && !t1.Required)
        {
            return 1;
        }
        // With Required equal, the trait holding a SortOrder comes first.
        if (t2.SortOrder != null)
        {
            return 1;
        }
        // Neither has a SortOrder and Required is equal, so the resolved names from GetTraitName
        // decide.
        return NaturalSort.Compare(t1.GetTraitName(), t2.GetTraitName());
    }
}
