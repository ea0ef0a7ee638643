using Galsanex.Services;

namespace DorneBex.Core.IO
{
    /// <summary>
    /// The file types of the program's own files.
    /// </summary>
    public static class GalsanexFilePickerFilters
    {
        public static FilePickerFilter TemplateFile => FilePickerFilter.TemplateFile;

        public static FilePickerFilter MapBoxVectorTile => FilePickerFilter.MapBoxVectorTile;
    }
}
