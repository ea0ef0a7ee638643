/*
 * Classifies a source by its descriptor: hidden if it is a HiddenImportableSourceDescriptor, and a
 * folder if it is hidden and has the Folder Id.
 */
namespace Galsanex.Data.Import;

public static class ImportableSourceExtensions
{
    public static bool IsFolderSource(this IImportableSource source) =>
        IsHidden(source) && source.Descriptor.Id == HiddenImportableSourceDescriptor.Folder.Id;

    public static bool IsHidden(this IImportableSource source) => source.Descriptor is HiddenImportableSourceDescriptor;
}

public record ImportableSourceValidationError(string Message)
{
    
}
