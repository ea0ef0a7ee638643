using Galsanex.Model;

namespace Galsanex.ViewModel.TemplateTypes;

/// <summary>
/// What the field templates of one record editor share: the project storage, the application and
/// the editor they are built for.
/// </summary>
public class TraitTemplateBuilder
{
    public TraitTemplateBuilder(IProjectStorage storage, IApplication app, IRecordEditor editor)
    {
        Storage = storage;
        App = app;
        Editor = editor;
    }

    public IProjectStorage Storage { get; }

    public IApplication App { get; }

    public IRecordEditor Editor { get; }
}
