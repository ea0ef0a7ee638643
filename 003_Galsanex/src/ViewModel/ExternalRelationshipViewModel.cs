/*
 * Shows an external-relationship trait in the record-type editor, using the name of the trait's
 * record type.
 */
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;

namespace Galsanex.ViewModel
{
	public class ExternalRelationshipViewModel : RecordTypeTraitItemViewModel
	{
        public ExternalRelationshipViewModel(EditRecordTypeViewModel parent, RecordTypeTrait recordTypeTrait) : base(parent, recordTypeTrait, recordTypeTrait.RecordType)
		{
			Name = recordTypeTrait.RecordType.Name;
		}

		/// <summary>
		/// Puts the external-prefix resource string in front of whatever data type name the base
		/// class works out.
		/// </summary>
		public override string DataTypeName => Properties.StringResources.RecordTypeTrait_ExternalPrefix + base.DataTypeName;
	}
}
