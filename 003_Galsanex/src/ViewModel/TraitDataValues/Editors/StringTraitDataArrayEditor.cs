/*
 * Gives the generic trait-data array editor a string form, where each array value gets its own
 * string item editor linked back to this array editor.
 */
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

public class StringTraitDataArrayEditor(IRecordValueEditor host, MutableStringTraitData traitData) : TraitDataArrayEditor<MutableStringTraitData, StringTraitData, string>(host, traitData)
{
    public override bool HasDefaultEmptyEditor => true;
    protected override TraitDataArrayItemEditor<MutableStringTraitData, StringTraitData, string> CreateEditor(string value, bool isNew)
    {
        // Existing and newly added values get the same editor type, with this array editor as its
        // owner.
        return new StringTraitDataEditor(this, value);
    }
}
