/*
 * Provides an editable counterpart to an immutable RecordType. It copies the type's name, style,
 * description, group and subsection parents, metadata and reserved name into settable properties.
 * ToImmutableObject either applies those values to Original through a with expression, or builds a
 * new RecordType when there is no Original. Unlike the record counterpart, no cache of the last
 * output is kept, so each call on an active type with changes yields a new instance.
 */
using System.Linq;
using System.Text;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Storage.Model.Mutable;

public record MutableRecordType : MutableGalsanexData<RecordType>, IRecordType
{
    /// <summary>
    /// Packs the icon and color into a StyleMetaData and defers to the name-and-style constructor.
    /// </summary>
    public MutableRecordType(string name, int icon, string color) : this(name, new StyleMetaData(icon, color))
    {
    }

    /// <summary>
    /// Copies every editable field from the existing type, and the base receives it as Original.
    /// </summary>
    public MutableRecordType(RecordType recordType) : base(recordType)
    {
        Name = recordType.Name;
        Style = recordType.Style;
        Description = recordType.Description;
        GroupParentId = recordType.GroupParentId;
        Description = recordType.Description;
        MetaData = recordType.MetaData;
        ReservedName = recordType.ReservedName;
        SubsectionParentId = recordType.SubsectionParentId;
    }

    /// <summary>
    /// MetaData is left at its default here.
    /// </summary>
    public MutableRecordType(string name, StyleMetaData style)
    {
        Name = name;
        Style = style;
    }

    /// <inheritdoc cref="IRecordTypeBase.Name"/>
    public string? Name { get; set; }

    /// <inheritdoc cref="IRecordTypeBase.Description"/>
    public string? Description { get; set; }

    /// <inheritdoc cref="IRecordTypeBase.GroupParentId"/>
    public string? GroupParentId { get; set; }

    /// <inheritdoc cref="IRecordType.MetaData"/>
    public RecordTypeMetaData MetaData { get; set; }

    /// <inheritdoc cref="IStyle.Style"/>
    public StyleMetaData? Style { get; set; }

    /// <inheritdoc cref="IRecordType.SubsectionParentId"/>
    public string? SubsectionParentId { get; set; }
    
    /// <inheritdoc/>
    public override RecordType ToImmutableObject()
    {
        if (Original is not null)
        {
            // The current values are applied to a copy of Original, and RecordType equality then
            // decides whether anything changed.
            var n = Original with
            {
                Name = Name,
                Style = Style,
                GroupParentId = GroupParentId,
                Description = Description,
                MetaData = MetaData,
                SubsectionParentId = SubsectionParentId,
                ReservedName = ReservedName
            };
            n.SetId(Id);
            // The Original instance itself is returned when the copy is equal, so unchanged edits
            // produce no new object.
            if (n == Original!)
            {
                return Original;
            }
            // Only an inactive Original is replaced; an active one keeps the saved state, and each
            // call with changes returns a new copy.
            if (!Original.IsActive)
            {
                Original = n;
            }
            return n;
        }
        // Without Original, Name and Style must already be set. The three null arguments are
        // passed as is, and Original is not assigned, so every call builds a new RecordType.
        return new RecordType(Name!, Style!, null, null, null, Id)
        {
            SubsectionParentId = SubsectionParentId,
            GroupParentId = GroupParentId,
            Description = Description,
            MetaData = MetaData,
            ReservedName = ReservedName
        };
    }

    /// <inheritdoc />
    public override string ToString()
    {
        // Produces "MutableRecordType { ... }", with a space before the closing brace when members
        // were printed.
        var sb = new StringBuilder();
        sb.Append("MutableRecordType");
        sb.Append(" { ");
        if (PrintMembers(sb))
            sb.Append(' ');
        sb.Append('}');
        return sb.ToString();
    }

    /// <inheritdoc />
    protected override bool PrintMembers(StringBuilder builder)
    {
        // Base members come first, followed by this type's editable fields, and the method always
        // returns true.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        builder.Append(nameof(Name));
        builder.Append(" = ");
        builder.Append(Name);
        builder.Append(", ");
        builder.Append(nameof(Description));
        builder.Append(" = ");
        builder.Append(Description);
        builder.Append(", ");
        builder.Append(nameof(GroupParentId));
        builder.Append(" = ");
        builder.Append(GroupParentId);
        builder.Append(", ");
        builder.Append(nameof(MetaData));
        builder.Append(" = ");
        builder.Append(MetaData);
        builder.Append(", ");
        builder.Append(nameof(Style));
        builder.Append(" = ");
        builder.Append(Style);
        builder.Append(", ");
        builder.Append(nameof(SubsectionParentId));
        builder.Append(" = ");
        builder.Append(SubsectionParentId);
        return true;
    }
}
