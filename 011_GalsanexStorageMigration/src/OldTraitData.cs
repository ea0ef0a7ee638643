/*
 * Holds an old stored trait value row that links a trait and form data to linked data, first and
 * skipped flags, and a display value.
 */
using SQLite;

namespace Galsanex.Storage.Migration
{
    public partial record OldTraitData : OldBaseModel
    {
        private string? _traitId;
        /// <summary>
        /// The setter keeps the raw value, and NormalizeId is applied on each read.
        /// </summary>
        public string? TraitId { get => _traitId.NormalizeId(); set => _traitId = value; }

        private string? _formDataId;
        public string? FormDataId { get => _formDataId.NormalizeId(); set => _formDataId = value; }
        public string? LinkedDataId { get; set; }
        public bool? IsFirst { get; set; }
        public bool? IsSkipped { get; set; }
        public string? DisplayValue { get; set; }
    }
}
