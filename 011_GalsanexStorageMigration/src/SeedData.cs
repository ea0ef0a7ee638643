/*
 * Shape of the JSON stored in the old SeedData setting, which MigrateSetting reads to build
 * project template info.
 */
namespace Galsanex.Storage.Migration;

public partial class StorageFormatMigration
{
    private class SeedData
    {
        public string AppName { get; set; }
        public int? Icon { get; set; }
        public string Color { get; set; }
        public string Description { get; set; }
        public string[] StartScreenWorkflow { get; set; }
    }
}
