/*
 * Holds table, column and key names as string constants grouped in nested classes, plus one helper
 * that turns a table name into readable text. The application tables share the "galsanex_" prefix
 * that TableNameToHumanReadableName drops.
 */
namespace Galsanex.Storage.Model.Helpers;

public static class SqlConstants
{
    /// <summary>
    /// Drops the text before the first underscore and joins the rest with spaces, so
    /// "galsanex_record_type" gives "record type". A name with no underscore gives an empty string.
    /// </summary>
    public static string TableNameToHumanReadableName(string tableName)
    {
        // Every part after the first is kept, so "galsanex_record_type_trait" gives "record type
        // trait" and "sqlite_master" gives "master".
        return string.Join(" ", tableName.Split("_")[1..]);
    }

    public static class Tables
    {
        public const string Attachment = "galsanex_attachment";
        public const string RecordType = "galsanex_record_type";
        public const string RecordTypeTrait = "galsanex_record_type_trait";
        public const string Link = "galsanex_link";
        public const string Record = "galsanex_record";
        public const string Setting = "galsanex_setting";
        public const string TemplateData = "galsanex_template_data";
        public const string Trait = "galsanex_trait";
        public const string User = "galsanex_user";
        /// <summary>
        /// These name SQLite's own schema table and the table it uses for AUTOINCREMENT counters,
        /// and they have no galsanex_ prefix.
        /// </summary>
        public const string Master = "sqlite_master";
        public const string Sequence = "sqlite_sequence";
    }

    public static class Columns
    {
        /// <summary>
        /// The nested classes below add names for single tables. A constant can be renamed freely,
        /// but changing its value changes the name that code using it refers to.
        /// </summary>
        public const string OwnedBy = "ownedBy";
        public const string Id = "id";
        public const string LocalCreated = "localCreated";
        public const string LocalUpdated = "localUpdated";
        public const string MetaData = "metaData";
        public const string ReservedName = "reservedName";
        public const string UpdatedBy = "updatedBy";
        public const string Version = "version";

        public static class Attachment
        {
            public const string RecordId = "recordId";
            public const string Index = "index";
            public const string Data = "data";
            /// <summary>
            /// The constant name differs from its value: this column is "name", while
            /// Link.DisplayName is "displayName".
            /// </summary>
            public const string DisplayName = "name";
            public const string MimeType = "mimeType";
            public const string IsUploaded = "isUploaded";
        }

        public static class Link
        {
            /// <summary>
            /// Has the same value as Attachment.RecordId, but the two constants are independent, so
            /// changing one leaves the other as it is.
            /// </summary>
            public const string RecordId = "recordId";
            public const string TargetRecordId = "targetRecordId";
            public const string RecordTypeTraitId = "recordTypeTraitId";
            public const string Index = "index";
            public const string DisplayName = "displayName";
        }

        public static class Record
        {
            /// <summary>
            /// Shares the value "name" with RecordType.Name, User.Name and Trait.Name, which are
            /// separate constants.
            /// </summary>
            public const string Name = "name";
            public const string RecordTypeId = "recordTypeId";
            public const string MinX = "minX";
            public const string MinY = "minY";
            public const string MaxX = "maxX";
            public const string MaxY = "maxY";
            public const string RecordDate = "recordDate";
            public const string TraitData = "traitData";
            public const string SubsectionParentId = "subsectionParentId";
            public const string Archived = "archived";
            public const string Style = "style";

            /// <summary>
            /// Listed apart from the record columns. Several values differ from their constant
            /// names: CompletionDate is "taskComplete" and BulkParent is "bulk".
            /// </summary>
            public static class MetaDataKeys
            {
                public const string LabelOffset = "labelOffset";
                public const string CompletionDate = "taskComplete";
                public const string BulkParent = "bulk";
            }

            /// <summary>
            /// DisplayText is "text" and Updated is "time", so search by value when tracing where
            /// one of these keys is read.
            /// </summary>
            public static class TraitDataKeys
            {
                public const string Values = "values";
                public const string DisplayText = "text";
                public const string TraitId = "traitId";
                public const string Updated = "time";
                public const string Deleted = "deleted";
            }
        }

        public static class RecordType
        {
            public const string Description = "description";
            public const string GroupParentId = "groupParentId";
            public const string Name = "name";
            public const string Style = "style";
            public const string SubsectionParentId = "subsectionParentId";
            /// <summary>
            /// IsTask is stored as "task", IsSubsection as "subsection" and StyleOverrideable as
            /// "userStyle".
            /// </summary>
            public static class MetaDataKeys
            {
                public const string SortOrder = "sortOrder";
                public const string Layout = "layout";
                public const string IsTask = "task";
                public const string IsSubsection = "subsection";
                public const string Workspace = "workspace";
                public const string StyleOverrideable = "userStyle";
            }
        }

        public static class RecordTypeTrait
        {
            public const string RecordTypeId = "recordTypeId";
            public const string SortOrder = "sortOrder";
            public const string RelatedRecordTypeId = "relatedRecordTypeId";
            public const string TraitId = "traitId";
            public const string Value = "value";
            /// <summary>
            /// NameOverride has the value "name", the same as several Name column constants, so
            /// only the place of use tells them apart.
            /// </summary>
            public static class MetaDataKeys
            {
                public const string NameOverride = "name";
                public const string DescriptionOverride = "desription";
                public const string Required = "required";
                public const string Label = "label";
                public const string Hidden = "hidden";
            }
        }

        public static class Setting
        {
            public const string Key = "key";
            public const string SecondaryKey = "secondaryKey";
            /// <summary>
            /// Setting and TemplateData both define Type and Value with identical values.
            /// </summary>
            public const string Type = "type";
            public const string Value = "value";
        }

        public static class TemplateData
        {
            public const string RecordTypeId = "recordTypeId";
            public const string Index = "index";
            public const string TraitId = "traitId";
            public const string Type = "type";
            public const string Value = "value";
        }

        public static class Trait
        {
            public const string ValueType = "valueType";
            public const string DataType = "dataType";
            public const string Description = "description";
            public const string Name = "name";
            public const string RelatedRecordTypeId = "relatedRecordTypeId";

            /// <summary>
            /// CustomKeys is "keys", IsMultiValue is "multiValue", SelectListOptions is
            /// "listOptions" and DateTraitMetaData is "date". The value, not the constant name, is
            /// the key that appears in the data.
            /// </summary>
            public static class MetaDataKeys
            {
                public const string RelationMetaData = "relation";
                public const string ExportName = "exportName";
                public const string CustomKeys = "keys";
                public const string IsMultiValue = "multiValue";
                public const string SelectListOptions = "listOptions";
                public const string SelectableValues = "selectableValues";
                public const string DateTraitMetaData = "date";
                public const string DefaultValue = "default";
                public const string DecimalMetaData = "decimal";
                public const string NumericMetaData = "numeric";
                public const string InputScope = "input";
                public const string ConditionalLogic = "conditionalLogic";
            }
        }

        public static class User
        {
            public const string Email = "email";
            public const string Name = "name";
            public const string Role = "role";
        }
    }
}
