namespace Galsanex.Storage.Migration
{
    /// <summary>
    /// Container for well known old table names.
    /// </summary>
    public static class OldReservedSettings
    {
        /// <summary>
        /// DbSetting.Id value for storing quick filter values when running on Android.
        /// </summary>
        public const string QuickFilter = @"Filter";
        /// <summary>
        /// DbSetting.Id value for seed data flag.
        /// </summary>
        public const string SeedData = @"SeedData";
        /// <summary>
        /// DbSetting.Id for the ReportTemplate.
        /// </summary>
        public const string ReportTemplate = @"ReportTemplate";
        /// <summary>
        /// DbSetting.Id for the Database version.
        /// </summary>
        public const string DatabaseVersion = @"DbVer";
        /// <summary>
        /// DbSetting.Id for the Minimum Distance (Meters) values of the DbLocation.
        /// </summary>
        public const string MinDistanceMeters = @"minDistance";
        /// <summary>
        /// DbSetting.Id for the Minimum seconds per capturing a point value of the DbLocation.
        /// </summary>
        public const string MinSecondsPerCapture = @"minCapture";
        /// <summary>
        /// DbSetting.Id for the Database information stored in DbInfo.cs class.
        /// </summary>
        public const string DbInfo = @"DbInfo";
        /// <summary>
        /// DbSetting.Id for the Location Capturing Method (GPS, Bluetooth, etc.)
        /// </summary>
        public const string CaptureMethod = @"CaptureMethod";
        /// <summary>
        /// The file storing temporary geometry.
        /// </summary>
        public const string TemporaryGeometry = @"Geo.tmp";
    }
}
