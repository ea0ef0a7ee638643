using System;
using System.Collections.Generic;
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
    /// Model that represents an instantiation of metadata which consists of trait data, asset data, and metadata
    /// related to the legacy entity 'Form'. This model is meant to migrate to a model called 'Record'.
    /// </summary>
    [Table("FormData")]
    internal partial record class OldFormData : OldBaseModel
    {
        #region Private Properties
        /// <summary>
        /// Represents the OldForm this data record is associated with.
        /// </summary>
        private string _formId = null;

        /// <summary>
        /// JSON string of miscellaneous data
        /// </summary>
        private string _metaData = null;

        /// <summary>
        /// A optional name for the specific instance of a metadata collection
        /// </summary>
        private string _name = null;

        /// <summary>
        /// If the Form that this data is instantiated into consists of GPS metadata, a latitude can be stored
        /// </summary>
        private double? _latitude = null;

        /// <summary>
        /// If the Form that this data is instantiated into consists of GPS metadata, a longitude can be stored
        /// </summary>
        private double? _longitude = null;

        /// <summary>
        /// If the Form type in which this data is instantiated into is a task, a flag can also be stored if the task is complete or not.
        /// </summary>
        private bool? _isComplete = null;

        /// <summary>
        /// If the Form type in which this data is instantiated into is a task, a completion date can be stored that represents
        /// when a user intends to complete the task described.
        /// </summary>
        private double? _completionDate = null;

        /// <summary>
        /// A date utilized for sorting this Form instance relative to its creation date.
        /// </summary>
        private double? _sortDate = null;
        #endregion

        /// <summary>
        /// Equality also compares this contract, so OldFormData never equals another OldBaseModel
        /// type that holds the same values.
        /// </summary>
        protected override Type EqualityContract => typeof(OldFormData);

        #region Public Properties
        /// <summary>
        /// Represents the OldForm this data record is associated with.
        /// </summary>
        public string FormId { get => _formId.NormalizeId(); set => _formId = value; }

        /// <summary>
        /// JSON string of miscellaneous data
        /// </summary>
        public string MetaData { get => _metaData; set => _metaData = value; }

        /// <summary>
        /// A optional name for the specific instance of a metadata collection
        /// </summary>
        public string Name { get => _name; set => _name = value; }

        /// <summary>
        /// If the Form that this data is instantiated into consists of GPS metadata, a latitude can be stored
        /// </summary>
        public double? Latitude { get => _latitude; set => _latitude = value; }

        /// <summary>
        /// If the Form that this data is instantiated into consists of GPS metadata, a longitude can be stored
        /// </summary>
        public double? Longitude { get => _longitude; set => _longitude = value; }

        /// <summary>
        /// If the Form type in which this data is instantiated into is a task, a flag can also be stored if the task is complete or not.
        /// </summary>
        public bool? IsComplete { get => _isComplete; set => _isComplete = value; }

        /// <summary>
        /// If the Form type in which this data is instantiated into is a task, a completion date can be stored that represents
        /// when a user intends to complete the task described.
        /// </summary>
        public double? CompletionDate { get => _completionDate; set => _completionDate = value; }

        /// <summary>
        /// A date utilized for sorting this Form instance relative to its creation date.
        /// </summary>
        public double? SortDate { get => _sortDate; set => _sortDate = value; }

        /// <summary>
        /// Convenience property to get the sort date as a <see cref="DateTimeOffset"/>
        /// </summary>
        public DateTimeOffset? Date
        {
            get
            {
                // SortDate holds seconds, and multiplying by 1000 gives the milliseconds
                // FromUnixTimeMilliseconds expects. For example, 2.5 becomes 2500 ms, 2.5 seconds
                // after the Unix epoch. Convert.ToInt64 rounds to the nearest whole millisecond.
                return this.SortDate.HasValue switch
                {
                    true => DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(this.SortDate.Value * 1000)),
                    _ => null
                };
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Converts the <see cref="OldFormData"/> to a theoretical <see cref="Galsanex.Storage.Model.Record"/> in the new
        /// object model.
        /// </summary>
        /// <returns>The Record</returns>
        public Record ToRecord(IReadOnlyDictionary<string, RecordType> forms)
        {
            // Get metadata for migration
            var recordMeta = this.ConvertMetaData(out var oldMeta) ;
            var name = this.Name;

            // forms must hold an entry under this record's normalized FormId, or the indexer
            // throws KeyNotFoundException. The initializer runs after the constructor, so its Date
            // replaces the one passed in: Date when SortDate is set, otherwise LocalCreate. Style
            // comes only from old metadata and is null when that metadata has no style data.
            return new Record( name,
                forms[this.FormId],
                new Dictionary<RecordTypeTrait, TraitDataBase>(),
                this.Date,
                Id)
            {
                MetaData = recordMeta,
                Archived = this.IsComplete,
                Date = this.Date.HasValue ? this.Date.Value : this.LocalCreate,
                ReservedName = this.ReservedName,
                LocalCreated = this.LocalCreate,
                LocalUpdated = this.LocalUpdate,
                OwnedById = this.UserId,
                Style = oldMeta != null? OldMetaDataKeys.GetStyleData(oldMeta)?.ToNew() : null
            };
        }
        #endregion
        
        #region Private Methods
        /// <summary>
        /// Returns null with oldMeta null for empty metadata. Returns null with oldMeta set when
        /// the parsed metadata has no entries.
        /// </summary>
        private RecordMetaData ConvertMetaData(out MetaData oldMeta)
        {
            oldMeta = null;

            if (string.IsNullOrEmpty(this.MetaData))
                return null;
            oldMeta = JsonConvert.DeserializeObject<MetaData>(this.MetaData, new MetaDataSerializer());
            if (oldMeta?.Data.Count == 0)
                return null;
            
            // CompletionDate is in seconds and is stored in milliseconds, so 1.5 becomes 1500. A
            // missing CompletionDate reaches Convert.ToInt64 as a null object and becomes 0.
            var recordMeta = new RecordMetaData
            {
                TaskCompletionDate = Convert.ToInt64(this.CompletionDate * 1000),
                CustomMetaData = oldMeta?.Data,
                LabelOffset = OldMetaDataKeys.GetLabelOffset(oldMeta),
            };
            
            return recordMeta;
        }
        #endregion
    }

    /// <summary>
    /// Legacy row stored in the FormDataTraitData table.
    /// </summary>
    [Table("FormDataTraitData")]
    public record class OldFormDataTraitData : OldTraitData
    {
        #region Private Properties
        /// <summary>
        /// Raw value as loaded. ValueId normalizes it on each read and never rewrites it.
        /// </summary>
        private string _valueId = null;
        #endregion
        
        #region Public Properties

        /// <summary>
        /// Equality also compares this contract, so this type never equals another OldTraitData
        /// type that holds the same values.
        /// </summary>
        protected override Type EqualityContract => typeof(OldFormDataTraitData);

        public string ValueId 
        {
            get => _valueId.NormalizeId(); set => _valueId = value;
        }

        #endregion
    }
}
