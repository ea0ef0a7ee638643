using Galsanex.Storage.Template;

namespace Galsanex.Storage
{
    /// <summary>
    /// Connects the project hierarchy with the template information.
    /// </summary>
    /// <param name="TemplateInfo">Template info</param>
    /// <param name="ProjectHierarchy">Project hierarchy</param>
    public record ProjectTemplateInfo(TemplateInfo TemplateInfo, string[] ProjectHierarchy)
    {
        /// <summary>
        /// Name of the project
        /// </summary>
        public string Name => TemplateInfo.Name;

        /// <summary>
        /// Color of the project
        /// </summary>
        public string Color => TemplateInfo.Color;

        /// <summary>
        /// Project icon
        /// </summary>
        public int Icon=> TemplateInfo.Icon;
    }
}
