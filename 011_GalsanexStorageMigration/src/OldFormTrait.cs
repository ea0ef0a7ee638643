/*
 * Converts one legacy form-trait row from the FormTrait table into the current RecordTypeTrait
 * model during storage migration. ToFormTrait drives the conversion. It folds the row's flags and
 * serialized metadata into new metadata through ConvertMetaData, resolves the form and trait from
 * the shared MigrationData dictionaries, and derives the target ID with GenerateFormTraitId. It
 * also changes that shared MigrationData: it uses up a one-shot template-data callback and removes
 * subsections it has reparented, so the order in which rows are converted decides which row
 * captures the template and which one parents a subsection. The other members provide record
 * equality, copying and printing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SQLite;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Helpers;
using Galsanex.Storage.Model.Logic;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using Galsanex.Models;

namespace Galsanex.Storage.Migration
{
    [TableAttribute("FormTrait")]
    internal partial record OldFormTrait : OldBaseModel
    {
        /// <summary>
        /// Stored as read; the FormId getter normalizes on every read, while equality, hashing and
        /// the copy constructor use this raw value.
        /// </summary>
        private string? _formId;

        private string? _traitId;
        public string? FormId { get => ((string?) _formId).NormalizeId(); set => _formId = value; }
        public bool? Hidden { get; set; }
        public bool? IsSummaryItem { get; set; }
        public string? MetaData { get; set; }
        public bool? Required { get; set; }
        public int? SortOrder { get; set; }
        public string? TraitId { get => ((string?) _traitId).NormalizeId(); set => _traitId = value; }

        /// <summary>
        /// Throws KeyNotFoundException when the form or trait is missing from data, and it does so
        /// after the metadata has already been parsed; both lookups use the normalized IDs from the
        /// getters.
        /// </summary>
        public async Task<RecordTypeTrait> ToFormTrait(StorageFormatMigration.MigrationData data)
        {
            // Runs first because the out value oldMeta also feeds RelatedRecordTypeId below.
            var dataMetaData = ConvertMetaData(MetaData, data, out var oldMeta);
            if (!data.Forms.ContainsKey(FormId!))
                throw new KeyNotFoundException("Failed to find form matching ID " + FormId + " used by form Trait "+Id);
            if (!data.Traits.ContainsKey(TraitId!))
                throw new KeyNotFoundException("Failed to find trait matching ID " + TraitId + " used by form Trait "+Id);
            
            
            // The ID depends only on the trait and this row's Id, not on the form.
            var targetId = GenerateFormTraitId(data.Traits[TraitId!]);
            // RelatedRecordTypeId prefers the record type ID in the old metadata and falls back to
            // the relationship metadata's FormId; it is null when the row had no metadata. A blank
            // UserId becomes a null owner.
            var formTrait = new RecordTypeTrait(data.Forms[FormId!], data.Traits[TraitId!], null, targetId)
            {
                LocalCreated = LocalCreate,
                LocalUpdated = LocalUpdate,
                MetaData = dataMetaData,
                SortOrder = SortOrder,
                ReservedName = ReservedName,
                RelatedRecordTypeId = ((oldMeta?.GetRelationshipRecordTypeId() ?? oldMeta?.GetRelationshipMetaData()?.FormId)).NormalizeId(),
                OwnedById = string.IsNullOrWhiteSpace(UserId) ? null : UserId
            };


            // The template callback is one-shot: the first form trait converted while it is set
            // feeds it, its result is appended, and clearing it makes later rows skip this block.
            if (data.GetCurrentTemplateData != null)
            {
                // get template data from form TRait
                var templateData = data.GetCurrentTemplateData(formTrait);
                data.TemplateData ??= new List<TemplateData>();
                data.TemplateData.Add(templateData);
                data.GetCurrentTemplateData = null;
            }

            // The form trait's own related type wins over the trait's.
            var subTypeId = formTrait.RelatedRecordTypeId ?? formTrait.Trait.RelatedRecordTypeId;
#pragma warning disable CS4014
            // Only record-array traits whose related type is still pending in Subsections reparent
            // a subsection.
            if (subTypeId != null && (data.Subsections?.ContainsKey(subTypeId) ?? false) && formTrait.Trait.ValueType == TraitValueType.RecordArray)
            {
                // The with expression makes a copy whose parent is this form trait's record type;
                // the dictionary entry itself is left as it was.
                var subsection = data.Subsections[subTypeId] with { SubSectionParent = formTrait.RecordType };

                // A subsection whose type is the form's own record type would become its own
                // parent, so it is only logged and stays in Subsections.
                if (subTypeId != formTrait.RecordTypeId)
                {
                    await data.Storage.Update(subsection);
                    // Removing the entry after the update stops a later form trait with the same
                    // related type from matching above, so each subsection is reparented at most
                    // once.
                    data.Subsections.Remove(subTypeId);
                }
                else
                    data.Storage.Logger.Error("Subsection parent was itself. Subsection Id: " + formTrait.RecordTypeId!);
            }
#pragma warning restore CS4014

            return formTrait;
        }


        /// <summary>
        /// Tries the model's standard ID first. Fallback example: with the trait name normalized to
        /// N and row Id "ab_c-d", the result is "N_abUcid", because underscores become U and
        /// hyphens become i in the Id part.
        /// </summary>
        private string GenerateFormTraitId(Trait trait)
        {
            var generated = RecordTypeTrait.GenerateRecordTypeTraitId(null, trait);
            if (generated != null)
                return generated!;
            var normalized = JsonSerializeHelper.NormalizeId(trait.Name, false, true);
            return $"{normalized}_{Id!.Replace('_', 'U').Replace('-', 'i')}";
        }

        private RecordTypeTraitMetaData? ConvertMetaData(string? serialized, StorageFormatMigration.MigrationData data, out MetaData? oldMeta)
        {
            // Stays null, and null is returned, when no flag is true and the serialized metadata
            // is blank or has no data entries; each step creates the object only when it is
            // needed.
            RecordTypeTraitMetaData? newMetadata = null;
            // Only true flags are copied; false and null both leave the field unset.
            if (Hidden ?? false)
                newMetadata = (newMetadata ?? new RecordTypeTraitMetaData()) with {Hidden = Hidden.Value};

            // The summary-item flag is carried over as Label.
            if (IsSummaryItem ?? false)
                newMetadata = (newMetadata ?? new RecordTypeTraitMetaData()) with { Label = IsSummaryItem.Value };

            if(Required ?? false)
                newMetadata = (newMetadata ?? new RecordTypeTraitMetaData()) with { Required = Required.Value };

            // oldMeta is assigned on both branches because it is an out parameter, and it can be
            // non-null even when its Data is empty and nothing is merged. The merge keeps Hidden,
            // Label and Required from above and sets only the listed fields.
            if (!string.IsNullOrWhiteSpace(serialized))
            {
                oldMeta = JsonConvert.DeserializeObject<MetaData>(serialized!, new MetaDataSerializer());
                // Return the converted metadata if it was valid
                if (oldMeta?.Data.Count > 0)
                    newMetadata = (newMetadata ?? new RecordTypeTraitMetaData()) with
                    {
                        RelationshipMetaData = oldMeta.GetRelationshipMetaData()?.ToNew(),
                        Icon = oldMeta.GetIcon(),
                        DefaultValue = oldMeta.GetDefaultValueMetaData(data),
                        SelectableValues = oldMeta.GetSelectableValues(),
                        ConditionalLogic = ConvertForeignKeys(oldMeta.GetFormConditionMetaData()),
                        DateMetaData = oldMeta.GetDateMetaData(),
                        DecimalMetaData = oldMeta.GetDecimalMetaData(),
                        DescriptionOverride = oldMeta.GetDescriptionOverride(),
                        NameOverride = oldMeta.GetNameOverride(),
                        Frozen = oldMeta.GetDisplayFrozen()
                    };
            }
            else
            {
                oldMeta = null;
            }

            return newMetadata;
        }

        /// <summary>
        /// Returns a copy with normalized trait IDs in the condition filters and in both action
        /// lists; null arrays stay null, and a null input returns null.
        /// </summary>
        private static ConditionalActionMetaData? ConvertForeignKeys(ConditionalActionMetaData? original)
        {
            if (original == null)
                return null;
            return original
            with
            {
                ConditionFilters = original.ConditionFilters?.Select(f => f.AdjustIds()).ToArray(),
                ElseActions = original.ElseActions?.Select(AdjustIds).ToArray(),
                ThenActions = original.ThenActions?.Select(AdjustIds).ToArray()
            };
        }

        /// <summary>
        /// Only TargetTraitId is normalized; the action's other fields are copied unchanged.
        /// </summary>
        private static ConditionalAction AdjustIds(ConditionalAction arg) => arg with {TargetTraitId = arg.TargetTraitId.NormalizeId()};

        /// <inheritdoc />
        public override string ToString()
        {
            // Produces "OldFormTrait { members }"; the space before the closing brace is added
            // only when PrintMembers reports output, which this override always does.
            var builder = new System.Text.StringBuilder();
            builder.Append("OldFormTrait");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        /// <inheritdoc />
        protected override bool PrintMembers(System.Text.StringBuilder builder)
        {
            // Base members come first, followed by a comma only when the base wrote any.
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }

            // IDs are printed through their getters, so the output shows normalized values even
            // though equality uses the raw fields.
            builder.Append("FormId = ");
            builder.Append((object?) FormId);
            builder.Append(", Hidden = ");
            builder.Append(Hidden.ToString());
            builder.Append(", IsSummaryItem = ");
            builder.Append(IsSummaryItem.ToString());
            builder.Append(", MetaData = ");
            builder.Append((object?) MetaData);
            builder.Append(", Required = ");
            builder.Append(Required.ToString());
            builder.Append(", SortOrder = ");
            builder.Append(SortOrder.ToString());
            builder.Append(", TraitId = ");
            builder.Append((object?) TraitId);
            return true;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Folds the base hash and each field into one value with a
            // multiply-by--1521134295-and-add chain; it uses the raw ID fields, as Equals does, so
            // equal records hash equally.
            var __HASH__CODE__ = ((((((base.GetHashCode() * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(_formId!)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(_traitId!)) * -1521134295 +
                                        EqualityComparer<bool?>.Default.GetHashCode(Hidden!)) * -1521134295 + EqualityComparer<bool?>.Default.GetHashCode(IsSummaryItem!)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(MetaData!)) * -1521134295 +
                                  EqualityComparer<bool?>.Default.GetHashCode(Required!)) * -1521134295 + EqualityComparer<int?>.Default.GetHashCode(SortOrder!);
            return __HASH__CODE__;
        }

        /// <inheritdoc />
        public virtual bool Equals(OldFormTrait? other) => ReferenceEquals(this, other) || base.Equals(other) && EqualityComparer<string?>.Default.Equals(_formId, other._formId) && EqualityComparer<string?>.Default.Equals(_traitId, other._traitId) &&
                                                            EqualityComparer<bool?>.Default.Equals(Hidden, other.Hidden) && EqualityComparer<bool?>.Default.Equals(IsSummaryItem, other.IsSummaryItem) && EqualityComparer<string?>.Default.Equals(MetaData, other.MetaData) &&
                                                            EqualityComparer<bool?>.Default.Equals(Required, other.Required) && EqualityComparer<int?>.Default.Equals(SortOrder, other.SortOrder);

        /// <inheritdoc />
        protected OldFormTrait(OldFormTrait original) : base(original)
        {
            // Copies the raw ID fields directly instead of going through the setters, so
            // with-copies keep the unnormalized values.
            _formId = original._formId;
            _traitId = original._traitId;
            Hidden = original.Hidden;
            IsSummaryItem = original.IsSummaryItem;
            MetaData = original.MetaData;
            Required = original.Required;
            SortOrder = original.SortOrder;
        }

        /// <inheritdoc />
        protected override Type EqualityContract { get; } = typeof(OldFormTrait);
    }
}
