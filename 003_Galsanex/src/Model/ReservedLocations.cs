/*
 * Fixed folder names held as const strings. Their values are copied into calling assemblies at
 * compile time, so changing one means rebuilding those callers.
 */
namespace Galsanex.Model;

public static class ReservedLocations
{
    public const string TemplatesFolderName = "Templates";
    public const string ReportsFolderName = "Exports";
    public const string OfflineLayersFolderName = "Offline Maps";
    public const string SettingsFolderName = "Settings";
    public const string ProjectsFolderName = "Projects";
    public const string GeoidsFolderName = "Geoids";
}
