using Galsanex.Storage.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using Galsanex.Storage;
using Galsanex.Storage.Model.MetaData; using MetaData = Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Model
{
    public static partial class ReservedTraits
    {
        /// <summary>
        /// Determines if the given trait is a subsection, including the link types specified 
        /// This method essentially answers the question "Is this a trait we can use as a subsection divider"
        /// </summary>
        /// <param name="trait">The trait.</param>
        /// <param name="explicitExclusions">Whether the <paramref name="explicitTypes"/> are excluded from the subsection types, or are the only subsection types.</param>
        /// <param name="explicitTypes">The link value types that are excluded or included. Ie, a Link.Related table may be a subsection but is not shown with a label</param>
        /// <returns>
        ///   <c>true</c> if the specified trait is subsection; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsSubsection(this Trait trait, bool explicitExclusions = true, params LinkValueTypes[] explicitTypes)
        {
            // Any trait that is a link relationship can be a form divider
            if (trait != null && trait.DataType == DataType.Link)
            {
                // With no explicit types, only the storage-level subsection check decides.
                if (explicitTypes is {Length: >0})
                {
                    if (explicitExclusions)
                    {
                        // A null ValueType is read as 0 here, so an exclusion list that holds the
                        // zero member excludes untyped link traits too.
                        if (explicitTypes.ToList().Contains((LinkValueTypes)trait.ValueType.GetValueOrDefault()))
                            return false;
                    }
                    else
                    {
                        // In inclusion mode the listed types are the only subsections; the storage
                        // check is skipped, and a link with no ValueType is never a subsection.
                        return trait.ValueType != null && explicitTypes.ToList().Contains((LinkValueTypes)trait.ValueType.Value);
                    }
                }

                return StorageExtensions.IsSubsection(trait);
            }
            return false;
        }



        /// <summary>
        /// Determines whether the specified trait is a form condition.
        /// </summary>
        /// <param name="trait">The trait.</param>
        /// <returns>
        ///   <c>true</c> if the specified trait is form condition; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsFormCondition(this Trait trait)
        {
            if (trait == null) return false;
            return trait.DataType == DataType.Logic && trait.ValueType == (int) LogicValueTypes.ConditionalLogic;
        }
        
        /// <summary>
        /// Determines whether the specified record type trait is a form condition. This latter form determines
        /// if the trait, or <see cref="MetaData.RecordTypeTraitMetaData"/> settings are a form condition.
        /// </summary>
        /// <param name="recordTypeTrait">The record type trait.</param>
        /// <returns>
        ///   <c>true</c> if the specified record type trait is form condition; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsFormCondition(this RecordTypeTrait recordTypeTrait)
        {
            // Record-type metadata takes precedence: conditional logic there makes it a condition
            // even when the trait itself is not one.
            return recordTypeTrait.MetaData?.ConditionalLogic != null || 
                IsFormCondition(recordTypeTrait.Trait);
        }
        
        /// <summary>
        /// Determines whether the specified trait is a relationship.
        /// </summary>
        /// <param name="trait">The trait.</param>
        /// <param name="valueTypes">The value types.</param>
        /// <returns>
        ///   <c>true</c> if the specified trait is relationship; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsRelationship(this Trait trait, params LinkValueTypes[] valueTypes)
        {
            if (trait is not { DataType: DataType.Link }) return false;
            // An empty or null filter accepts any link trait.
            if (valueTypes is not {Length: > 0}) return true;
            // A null ValueType never equals an enum value, so untyped links fail any non-empty
            // filter.
            return valueTypes.Any(valueType => (int)valueType == trait.ValueType);
        }
        
        /// <summary>
        /// Determines whether [is related table] [the specified trait].
        /// </summary>
        /// <param name="trait">The trait.</param>
        /// <returns>
        ///   <c>true</c> if [is related table] [the specified trait]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsRelatedTable(this Trait trait)
        {
            return trait is { DataType: DataType.Link } &&
                    trait.ValueType == (int) LinkValueTypes.RelatedTable;
        }

        /// <summary>
        /// Determines whether the record type trait represents a manual record date 
        /// </summary>
        /// <param name="trait">The trait.</param>
        /// <returns>
        ///   <c>true</c> if the specified trait is manual record date; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsManualRecordDate(this RecordTypeTrait trait)
        {
            var metaData = trait.GetDateMetaData();
            // An explicit record-date flag wins regardless of the other date settings.
            if (metaData?.IsRecordDate == true)
                return true;

            // In certain cases, (ie future dates only, default to recorded time, not user selected) 
            // it can be selected date, and not stored date
            if (metaData is {AllowFutureDate: true, PreventPastDate: true, DefaultDateType: DateTraitDefaultType.RecordedDate})
                return true;

            return false;
        }

        /// <summary>
        /// Registers the trait under reservedId, then its link to a single form under "{form
        /// ReservedName}_{reservedId}".
        /// </summary>
        internal static Trait InitReserved(this Trait dataobject, IList<GalsanexData> container, string reservedId,
        RecordType recordType, int? sortOrder = default, bool isSummaryItem = false, bool isRequired = false, string relatedRecordTypeId = default,
        MetaData.RecordTypeTraitMetaData recordTypeTraitMeta = default)
        {
            var trait = ReservedDatabase.InitReserved(dataobject, container, reservedId, true);
            trait.InitRecordTypeTrait(container, reservedId, recordType, sortOrder, isSummaryItem, isRequired, relatedRecordTypeId, recordTypeTraitMeta);
            return trait;
        }
        
        internal static (Trait Trait, RecordTypeTrait RecordTypeTrait) InitRecordTypeTrait(this Trait trait, IList<GalsanexData> container, string reservedId,
        RecordType recordType, int? sortOrder, bool isSummaryItem = false, bool isRequired = false, string relatedRecordTypeId = default,
        MetaData.RecordTypeTraitMetaData recordTypeTraitMeta = default)
        {
            // The record-type trait is built from both IDs, so both objects must already be
            // registered.
            if(trait.Id == null)
                throw new InvalidOperationException("Trait must be initialized before the RecordTypeTrait can be");

            if(recordType.Id == null)
                throw new InvalidOperationException("RecordType ID must be initialized before RecordTypeTrait conversion can be made");

            // The reserved ID is prefixed by the form's ReservedName, so one trait placed on
            // several forms yields a distinct ID per form, e.g. form "Exam" and trait "Notes" give
            // "Exam_Notes".
            // The ids are the trait name with a short random salt, so the copies on several forms may
            // draw the same one; such a copy draws again, as a project refuses a repeated id.
            var recordTypeTrait = trait.ToRecordTypeTrait(recordType, sortOrder, isSummaryItem, isRequired, relatedRecordTypeId, recordTypeTraitMeta);
            while (container.Any(d => d.Id == recordTypeTrait.Id))
                recordTypeTrait = trait.ToRecordTypeTrait(recordType, sortOrder, isSummaryItem, isRequired, relatedRecordTypeId, recordTypeTraitMeta);
            return (trait, ReservedDatabase.InitReserved(recordTypeTrait, container, $"{recordType.ReservedName}_{reservedId}", true));
        }

        /// <summary>
        /// Links the trait to every form passed; an empty forms array registers the trait alone.
        /// </summary>
        internal static Trait InitReserved(this Trait dataobject, IList<GalsanexData> container, string reservedId, int? sortOrder = default,
             bool isSummaryItem = false, bool isRequired = false, params RecordType[] forms)
        {
            // Unlike the other overloads, this one keeps the object returned by the registration
            // rather than the one passed in.
            dataobject = ReservedDatabase.InitReserved(dataobject, container, reservedId, true);
            foreach (var form in forms)
                dataobject.InitRecordTypeTrait(container, reservedId, form, sortOrder, isSummaryItem, isRequired);

            return dataobject;
        }
        
        /// <summary>
        /// Each form may carry its own record-type metadata, while sort order, summary, required
        /// and related-type values are shared.
        /// </summary>
        internal static Trait InitReserved(this Trait dataobject, IList<GalsanexData> container, string reservedId, int? sortOrder = default,
             bool isSummaryItem = false, bool isRequired = false, string relatedRecordTypeId = default, params (RecordType recordType, MetaData.RecordTypeTraitMetaData recordTypeTraitMeta)[] formData)
        {
             ReservedDatabase.InitReserved(dataobject, container, reservedId, true);
             foreach (var form in formData)
                dataobject.InitRecordTypeTrait(container, reservedId, form.recordType, sortOrder, isSummaryItem, isRequired, relatedRecordTypeId, form.recordTypeTraitMeta);

            return dataobject;
        }

        internal static Trait InitReserved(this Trait dataobject, IList<GalsanexData> container, string reservedId,
            RecordType[] forms, int? sortOrder = default, bool isSummaryItem = false, bool isRequired = false, string relatedRecordTypeId = default,
            MetaData.RecordTypeTraitMetaData recordTypeTraitMeta = default)
        {
            ReservedDatabase.InitReserved(dataobject, container, reservedId, true);
            foreach (var form in forms)
                dataobject.InitRecordTypeTrait(container, reservedId, form, sortOrder, isSummaryItem, isRequired, relatedRecordTypeId, recordTypeTraitMeta);

            return dataobject;
        }

        public static string ToDisplayTypeName(this Trait trait)
        {
            return ToDisplayTypeName(trait.DataType, trait.ValueType);
        }

        /// <summary>
        /// A null valueType maps to the zero member of each enum; an unknown DataType throws.
        /// </summary>
        public static string ToDisplayTypeName(this DataType dataType, int? valueType)
        {
            return dataType switch
            {
                DataType.String => ((StringValueTypes)valueType.GetValueOrDefault()).ToDisplayTypeName(),
                DataType.Number => ((NumberValueTypes)valueType.GetValueOrDefault()).ToDisplayTypeName(),
                DataType.Decimal => ((DecimalValueTypes)valueType.GetValueOrDefault()).ToDisplayTypeName(),
                DataType.Bool => ((BoolValueTypes)valueType.GetValueOrDefault()).ToDisplayTypeName(),
                DataType.Date => ((DateTimeValueTypes)valueType.GetValueOrDefault()).ToDisplayTypeName(),
                DataType.Logic => ((LogicValueTypes)valueType.GetValueOrDefault()).ToDisplayTypeName(),
                DataType.Link => ((LinkValueTypes)valueType.GetValueOrDefault()).ToDisplayTypeName(),
                DataType.Blob => ((BlobValueTypes)valueType.GetValueOrDefault()).ToDisplayTypeName(),
                DataType.GeoSpatial => ((GeoSpatialValueTypes)valueType.GetValueOrDefault()).ToDisplayTypeName(),
                DataType.Attachment => ((AttachmentValueTypes)valueType.GetValueOrDefault()).ToDisplayTypeName(),
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        public static string ToDisplayTypeName(this GeoSpatialValueTypes type)
        {
            return type switch
            {
                GeoSpatialValueTypes.Default => "GeoSpatial Data",
                GeoSpatialValueTypes.Point => "Geo-Point",
                GeoSpatialValueTypes.Line => "Geo-Line",
                GeoSpatialValueTypes.Polygon => "Geo-Polygon",
                GeoSpatialValueTypes.MultiGeometry => "Multiple Geospatial Features",
                _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
            };
        }

        public static string ToDisplayTypeName(this BlobValueTypes type)
        {
            return type switch
            {
                BlobValueTypes.Default => "Blob",
                BlobValueTypes.List => "Blob List",
                _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
            };
        }

        public static string ToDisplayTypeName(this AttachmentValueTypes type)
        {
            return type switch
            {
                AttachmentValueTypes.Attachments or AttachmentValueTypes.List => "Attachments",
                _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
            };
        }

        public static string ToDisplayTypeName(this BoolValueTypes type)
        {
            return type switch
            {
                BoolValueTypes.Default => "Bool (Yes/No)",
                _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
            };
        }

        /// <summary>
        /// Unknown decimal subtypes fall back to "Decimal" rather than throwing.
        /// </summary>
        public static string ToDisplayTypeName(this DecimalValueTypes type)
        {
            return type switch
            {
                DecimalValueTypes.Default => "Decimal",
                DecimalValueTypes.List => "Decimal List",
                _ => "Decimal"
            };
        }

        public static string ToDisplayTypeName(this LinkValueTypes type)
        {
            return type switch
            {
                LinkValueTypes.Default => "Relationship",
                LinkValueTypes.List => "Relationship (list)",
                LinkValueTypes.Subsection => "Tab",
                LinkValueTypes.RelatedTable => "Related Table",
                _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
            };
        }

        public static string ToDisplayTypeName(this LogicValueTypes type)
        {
            return type switch
            {
                LogicValueTypes.List => "Function",
                LogicValueTypes.ConditionalLogic => "Conditional Logic",
                _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
            };
        }

        public static string ToDisplayTypeName(this DateTimeValueTypes type)
        {
            return type switch
            {
                DateTimeValueTypes.Date => "Date",
                DateTimeValueTypes.List => "Date List",
                DateTimeValueTypes.DateAndTime => "Date & Time",
                DateTimeValueTypes.DateRange => "Date Range",
                DateTimeValueTypes.Timespan => "Timespan",
                DateTimeValueTypes.Stopwatch => "Stopwatch",
                DateTimeValueTypes.Alarm => "Alarm",
                _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
            };
        }

        public static string ToDisplayTypeName(this NumberValueTypes type)
        {
            return type switch
            {
                NumberValueTypes.Default => "Number",
                NumberValueTypes.Slider => "Numeric Slider",
                NumberValueTypes.Rating => "Rating",
                NumberValueTypes.List => "Numeric List",
                NumberValueTypes.Sequence => "Sequence Number",
                _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
            };
        }

        /// <summary>
        /// Unknown string subtypes produce a descriptive text rather than an exception.
        /// </summary>
        public static string ToDisplayTypeName(this StringValueTypes type)
        {
            return type switch
            {
                StringValueTypes.Default => "Text",
                StringValueTypes.List => "Text List",
                StringValueTypes.ImageAssetList => "Image List",
                StringValueTypes.RichText => "Rich Text",
                StringValueTypes.PickList => "Pick List",
                StringValueTypes.MultilineText => "Multiline Text",
                StringValueTypes.Url => "URL",
                StringValueTypes.ReadonlyText => "Readonly Text",
                StringValueTypes.SelectList => "Select List",
                StringValueTypes.Checkboxes => "Checkboxes",
                StringValueTypes.NumericText => "Numeric Text",
                _ => $"Unknown String {type.ToString()}"
            };
        }
    }
}
