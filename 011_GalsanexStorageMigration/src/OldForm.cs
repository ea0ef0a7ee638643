using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SQLite;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Helpers;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitData;

namespace Galsanex.Storage.Migration
{
    /// <summary>
    /// Represents a group of traits
    /// </summary>
    [Table("Form")]
    public record class OldForm : OldBaseModel
    {
        #region Private Properties
        /// <summary>
        /// Raw parent id as loaded. The ParentId getter normalizes it on each read and never
        /// rewrites the stored value.
        /// </summary>
        private string _parentId = null;

        /// <summary>
        /// Name
        /// </summary>
        private string _name = null;

        /// <summary>
        /// Description
        /// </summary>
        private string _description = null;

        /// <summary>
        /// Icon representation for the form. These integers correspond to open iconography that exists in Galsanex.Records
        /// for the platform."
        /// </summary>
        private int? _icon = null;

        /// <summary>
        /// HEX color code for the form. This should be lower case of the format '#xxxxxx' for web colors
        /// </summary>
        private string _color = null;

        /// <summary>
        /// Integer that represents the layout requested for the form. This integer is ported to webservices and
        /// we will expect to see consistency of layouts across platforms eventually
        /// </summary>
        private int? _layout = null;

        /// <summary>
        /// Indicates whether or not the form is a task. This field is almost obsoleted but is used to index these forms for
        /// now in webservices.
        /// </summary>
        private bool? _isTask = null;

        /// <summary>
        /// Indicates whether or not the form is to be considered a subsection of another form.
        /// </summary>
        private bool? _isSubsection = null;

        /// <summary>
        /// JSON string of miscellaneous metadata for the form
        /// </summary>
        private string _metaData = null;
        #endregion

        /// <summary>
        /// Record equality also compares this contract, so an OldForm never equals another
        /// OldBaseModel type that holds the same values.
        /// </summary>
        protected override Type EqualityContract => typeof(OldForm);

        #region Public Properties
        /// <summary>
        /// Name
        /// </summary>
        public string Name { get => _name; set => _name = value; }

        /// <summary>
        /// Description
        /// </summary>
        public string Description { get => _description; set => _description = value; }

        /// <summary>
        /// The Id of the parent group
        /// </summary>
        public string ParentId { get => _parentId.NormalizeId(); set => _parentId = value; }

        /// <summary>
        /// Icon representation for the form. These integers correspond to open iconography that exists in Galsanex.Records
        /// for the platform."
        /// </summary>
        public int? Icon { get => _icon; set => _icon = value; }

        /// <summary>
        /// HEX color code for the form. This should be lower case of the format '#xxxxxx' for web colors
        /// </summary>
        public string Color { get => _color; set => _color = value; }

        /// <summary>
        /// Integer that represents the layout requested for the form. This integer is ported to webservices and
        /// we will expect to see consistency of layouts across platforms eventually
        /// </summary>
        public int? Layout { get => _layout; set => _layout = value; }

        /// <summary>
        /// Indicates whether or not the form is a task. This field is almost obsoleted but is used to index these forms for
        /// now in webservices.
        /// </summary>
        public bool? IsTask { get => _isTask; set => _isTask = value; }

        /// <summary>
        /// Indicates whether or not the form is to be considered a subsection of another form.
        /// </summary>
        public bool? IsSubsection { get => _isSubsection; set => _isSubsection = value; }

        /// <summary>
        /// JSON string of miscellaneous metadata for the form
        /// </summary>
        [JsonConverter(typeof(JsonStringConverter))]
        public string MetaData { get => _metaData; set => _metaData = value; }
        #endregion

        #region Public Methods
        /// <summary>
        /// Builds the RecordType for this form. When the form is a subsection and migrationData is
        /// given, the result is also registered in migrationData.Subsections.
        /// </summary>
        public RecordType ToRecordType(StorageFormatMigration.MigrationData migrationData)
        {
            var style = new Model.MetaData.StyleMetaData(this.Icon ?? 0, this.Color);
            var recordMeta = this.ConvertMetaData(this.MetaData, out var oldMeta);
            // oldMeta is null when the metadata was empty, an empty object or a single null entry,
            // so no style lookup happens then.
            var oldStyle = oldMeta != null? OldMetaDataKeys.GetStyleData(oldMeta): null;
            if (oldStyle != null)
            {
                // The old style replaces the default only when it carries an icon and converts to
                // a non-null style. Otherwise the style built from Icon and Color stays.
                if (oldStyle.Icon.HasValue)
                {
                    var converted = oldStyle.ToNew();
                    if (converted != null)
                        style = converted;
                }
            }

            var recordType = new RecordType(Name, style, null, null, null, Id)
            {
                Description = Description,
                GroupParentId = ParentId,
                LocalCreated = this.LocalCreate,
                LocalUpdated = this.LocalUpdate,
                ReservedName = this.ReservedName,
                MetaData = recordMeta,
                OwnedById = string.IsNullOrWhiteSpace(this.UserId) ? null : this.UserId,
            };
            // A null IsSubsection counts as false. Entries are keyed by Id, so a later form with
            // the same Id replaces the earlier one.
            if (this.IsSubsection != null && this.IsSubsection.Value && migrationData != null)
            {
                migrationData.Subsections ??= new ();
                migrationData.Subsections[recordType.Id] = recordType;   
            }

            return recordType;
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Hands back the old MetaData through oldMeta, which stays null unless the full parse
        /// below is reached.
        /// </summary>
        private RecordTypeMetaData ConvertMetaData(string metaData, out MetaData oldMeta)
        {
            oldMeta = null;
            // Without metadata, a RecordTypeMetaData is made only when Layout or IsTask is set.
            // With neither set, the result is null.
            if(string.IsNullOrEmpty(metaData))
                return this.Layout != null || this.IsTask != null ? new RecordTypeMetaData
                {
                    IsTask = IsTask,
                    Layout = this.Layout
                } : null;

            // The JSON literal null also deserializes to null and takes the same fallback as empty
            // metadata.
            var custom = JsonConvert.DeserializeObject<Dictionary<string, object>>(metaData);
            if (custom == null || custom.Count == 0)
                return this.Layout != null || this.IsTask != null ? new RecordTypeMetaData
                {
                    IsTask = IsTask,
                    Layout = this.Layout
                } : null;
            // A lone key whose value is null is treated as no metadata at all.
            if (custom.Count == 1)
            {
                if (custom.First().Value == null)
                {
                    return null;
                }
            }
            // The same string is parsed a second time with MetaDataSerializer, and the raw
            // dictionary is still kept as CustomMetaData.
            oldMeta = JsonConvert.DeserializeObject<MetaData>(metaData, new MetaDataSerializer());
            var recordMeta = new RecordTypeMetaData
            {
                Layout = this.Layout,
                IsTask = IsTask,
                HiddenTypes = OldMetaDataKeys.GetHiddenRelationships(oldMeta),
                Workspace = OldMetaDataKeys.GetDefaultWorkspace(oldMeta),
                CustomMetaData = custom,
                StyleOverrideable = OldMetaDataKeys.GetIsStyleOverrideable(oldMeta)
            };
            return recordMeta;
        }
        #endregion
    }
}
