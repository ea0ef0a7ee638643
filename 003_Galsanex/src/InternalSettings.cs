/*
 * Holds the app's internal settings as a plain mutable property bag with no logic, validation or
 * defaults of its own, so callers read and write each value directly.
 */
using DorneBex.Core.Units; using DorneBex.Gis.Units;
using Galsanex.Model;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Configuration;

namespace Galsanex
{
    /// <summary>
    /// Each property has a public getter and setter and starts at its type's default: null for
    /// strings, reference types and nullable ints, false for bools, and zero for numbers and enums.
    /// </summary>
    internal class InternalSettings
    {
        public string GeoidFilePath { get; set; }
        public string GeoLocator { get; set; }
        /// <summary>
        /// Any double is accepted here, including negative values and zero.
        /// </summary>
        public double AntennaHeight { get; set; }
        public string NtripProfiles { get; set; }
        public LocationAccuracy LocationAccuracy { get; set; }
        public LocationHUDText LocationHudText { get; set; }
        public bool DeleteAttachmentCacheAfterUpload { get; set; }
        public UnitSystem UnitSystem { get; set; }
        public bool EnableTestMapLayers { get; set; }
        public bool ForceExternalLocationServices { get; set; }
        public RecordTypeSelectorDisplay RecordTypeSelectorDisplay { get; set; }
        public CoordinateSystemSettings CoordinateSystemSettings { get; set; }
        public ZoomButtonDisplayOptions ZoomButton { get; set; }
        /// <summary>
        /// Being nullable, this can hold null as a value distinct from 0.
        /// </summary>
        public int? MapGeometryLimit { get; set; }
        public bool DisableAutoSync { get; set; }
        public UnitPreference UnitPreference { get; set; }
        public string LogLevel { get; set; }
        public bool ShowExperimentalFeatures { get; set; }
        public string CsvExportConfiguration { get; set; }
        /// <summary>
        /// As with MapGeometryLimit, null here is distinct from 0.
        /// </summary>
        public int? LastExportFormat { get; set; }
        public string MapCustomizationOptions { get; set; }
        public string Shortcuts { get; set; }
        public bool HomeScreenSortOrderIsDescending { get; set; }
        /// <summary>
        /// Stored as a plain int rather than an enum, so any integer value is accepted.
        /// </summary>
        public int HomeScreenSortOption { get; set; }
        public bool KeepAppInForeground { get; set; }
        /// <summary>
        /// 0 means never chosen: the sync behavior then follows DisableAutoSync.
        /// </summary>
        public int CloudSyncPreference { get; set; }
    }
}
