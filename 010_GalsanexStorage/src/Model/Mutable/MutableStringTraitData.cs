/*
 * Holds editable string-valued trait data: both constructors hand off to the generic base,
 * StringType reads the trait's ValueType as a StringValueTypes or null when unset, and
 * CreateNewImmutableObject builds a StringTraitData from the current Trait, Id, DisplayText and
 * Values.
 */
namespace Galsanex.Storage.Model.Mutable;

using TraitData;
using System.Text;
using TraitValueTypes;

/// <inheritdoc />
public record MutableStringTraitData : MutableTraitData<TraitData.StringTraitData, string>
{
    /// <inheritdoc />
    public MutableStringTraitData(StringTraitData original) : base(original)
    {
    }

    /// <inheritdoc />
    public MutableStringTraitData(Trait trait, string displayText, params string[] value) : base(trait, displayText, value)
    {
    }

    /// <summary>
    /// Get the string value type for string data types.
    /// </summary>
    public StringValueTypes? StringType => Trait.ValueType == null ? null : (StringValueTypes)Trait.ValueType!;

    /// <inheritdoc />
    protected override StringTraitData CreateNewImmutableObject()
        => StringTraitData.CreateWithId(Trait, Id, DisplayText, Values);

    /// <inheritdoc />
    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append(nameof(MutableStringTraitData));
        stringBuilder.Append(" { ");
        // The override below always returns true, so a space always precedes the closing brace.
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    /// <inheritdoc />
    protected override bool PrintMembers(StringBuilder builder)
    {
        // Base members print first, and a comma is added only when the base wrote something.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("StringType = ");
        // This prints empty when the trait has no ValueType.
        builder.Append(StringType);

        return true;
    }
}
