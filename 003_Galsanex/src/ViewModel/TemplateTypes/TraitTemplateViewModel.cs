using Galsanex.Storage.Model;

namespace Galsanex.ViewModel.TemplateTypes;

/// <summary>
/// The template of one field of a record type, from which the record editor makes its value editor.
/// </summary>
public class TraitTemplateViewModel
{
    public TraitTemplateViewModel(TraitTemplateBuilder builder, RecordTypeTrait recordTypeTrait)
    {
        Builder = builder;
        RecordTypeTrait = recordTypeTrait;
    }

    public TraitTemplateBuilder Builder { get; }

    public RecordTypeTrait RecordTypeTrait { get; }
}
