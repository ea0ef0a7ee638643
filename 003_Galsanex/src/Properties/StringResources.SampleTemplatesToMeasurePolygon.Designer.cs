namespace Galsanex.Properties {
    public partial class StringResources {
        
        public static string Template_SampleTemplates {
            get {
                return ResourceManager.GetString("Template_SampleTemplates", resourceCulture);
            }
        }
        
        public static string Template_CustomTemplates {
            get {
                return ResourceManager.GetString("Template_CustomTemplates", resourceCulture);
            }
        }
        
        public static string Template_PreviousProjects {
            get {
                return ResourceManager.GetString("Template_PreviousProjects", resourceCulture);
            }
        }
        
        public static string Relationship_RelationshipList {
            get {
                return ResourceManager.GetString("Relationship_RelationshipList", resourceCulture);
            }
        }
        
        public static string Relationship_MakeReusable {
            get {
                return ResourceManager.GetString("Relationship_MakeReusable", resourceCulture);
            }
        }
        
        public static string Relationship_SelectRecordTypeToRelate {
            get {
                return ResourceManager.GetString("Relationship_SelectRecordTypeToRelate", resourceCulture);
            }
        }
        
        public static string Relationship_ConfirmResult {
            get {
                return ResourceManager.GetString("Relationship_ConfirmResult", resourceCulture);
            }
        }
        
        public static string Relationship_SelectRecordTypeToRelateFormat {
            get {
                return ResourceManager.GetString("Relationship_SelectRecordTypeToRelateFormat", resourceCulture);
            }
        }
        
        public static string Relationship_NewRelatedTable {
            get {
                return ResourceManager.GetString("Relationship_NewRelatedTable", resourceCulture);
            }
        }
        
        public static string Relationship_NewRelatedTableType {
            get {
                return ResourceManager.GetString("Relationship_NewRelatedTableType", resourceCulture);
            }
        }
        
        public static string Related_ViewParent {
            get {
                return ResourceManager.GetString("Related_ViewParent", resourceCulture);
            }
        }
        
        public static string Related_ClickToAddOrLink {
            get {
                return ResourceManager.GetString("Related_ClickToAddOrLink", resourceCulture);
            }
        }
        
        public static string Related_ClickToAdd {
            get {
                return ResourceManager.GetString("Related_ClickToAdd", resourceCulture);
            }
        }
        
        public static string Related_ParentRecord {
            get {
                return ResourceManager.GetString("Related_ParentRecord", resourceCulture);
            }
        }
        
        public static string Related_TapToComplete {
            get {
                return ResourceManager.GetString("Related_TapToComplete", resourceCulture);
            }
        }
        
        public static string Related_MissingFieldFormat {
            get {
                return ResourceManager.GetString("Related_MissingFieldFormat", resourceCulture);
            }
        }
        
        public static string Related_LinkRecordTypeFormat {
            get {
                return ResourceManager.GetString("Related_LinkRecordTypeFormat", resourceCulture);
            }
        }
        
        public static string Related_LinkRecordTypeToFormat {
            get {
                return ResourceManager.GetString("Related_LinkRecordTypeToFormat", resourceCulture);
            }
        }
        
        public static string RecordDetails_CreatedFormat {
            get {
                return ResourceManager.GetString("RecordDetails_CreatedFormat", resourceCulture);
            }
        }
        
        public static string CsvSetup_AllColumns {
            get {
                return ResourceManager.GetString("CsvSetup_AllColumns", resourceCulture);
            }
        }
        
        public static string CsvSetup_SemiColon {
            get {
                return ResourceManager.GetString("CsvSetup_SemiColon", resourceCulture);
            }
        }
        
        public static string CsvSetup_SequencedRecordTypeName {
            get {
                return ResourceManager.GetString("CsvSetup_SequencedRecordTypeName", resourceCulture);
            }
        }
        
        public static string CsvSetup_SequencedRecordTypeNameAbbreviated {
            get {
                return ResourceManager.GetString("CsvSetup_SequencedRecordTypeNameAbbreviated", resourceCulture);
            }
        }
        
        public static string PageSetup_Letter {
            get {
                return ResourceManager.GetString("PageSetup_Letter", resourceCulture);
            }
        }
        
        public static string PageSetup_Ledger {
            get {
                return ResourceManager.GetString("PageSetup_Ledger", resourceCulture);
            }
        }
        
        public static string PageSetup_A2 {
            get {
                return ResourceManager.GetString("PageSetup_A2", resourceCulture);
            }
        }
        
        public static string Report_SpecifyName {
            get {
                return ResourceManager.GetString("Report_SpecifyName", resourceCulture);
            }
        }
        
        public static string MapLayer_StadiaSmoothName {
            get {
                return ResourceManager.GetString("MapLayer_StadiaSmoothName", resourceCulture);
            }
        }
        
        public static string MapLayer_StadiaSmoothAttribution {
            get {
                return ResourceManager.GetString("MapLayer_StadiaSmoothAttribution", resourceCulture);
            }
        }
        
        public static string MapLayer_StadiaDarkName {
            get {
                return ResourceManager.GetString("MapLayer_StadiaDarkName", resourceCulture);
            }
        }
        
        public static string MapLayer_StadiaDarkAttribution {
            get {
                return ResourceManager.GetString("MapLayer_StadiaDarkAttribution", resourceCulture);
            }
        }
        
        public static string MapLayer_StadiaSatelliteName {
            get {
                return ResourceManager.GetString("MapLayer_StadiaSatelliteName", resourceCulture);
            }
        }
        
        public static string MapLayer_StadiaSatelliteAttribution {
            get {
                return ResourceManager.GetString("MapLayer_StadiaSatelliteAttribution", resourceCulture);
            }
        }
        
        public static string MapLayer_StadiaStreetName {
            get {
                return ResourceManager.GetString("MapLayer_StadiaStreetName", resourceCulture);
            }
        }
        
        public static string MapLayer_StadiaStreetAttribution {
            get {
                return ResourceManager.GetString("MapLayer_StadiaStreetAttribution", resourceCulture);
            }
        }
        
        public static string MapLayer_StadiaTonerName {
            get {
                return ResourceManager.GetString("MapLayer_StadiaTonerName", resourceCulture);
            }
        }
        
        public static string MapLayer_StadiaTonerAttribution {
            get {
                return ResourceManager.GetString("MapLayer_StadiaTonerAttribution", resourceCulture);
            }
        }
        
        public static string MapLayer_EsriWorldImageryName {
            get {
                return ResourceManager.GetString("MapLayer_EsriWorldImageryName", resourceCulture);
            }
        }
        
        public static string MapLayer_GoogleHybridUnlicensedName {
            get {
                return ResourceManager.GetString("MapLayer_GoogleHybridUnlicensedName", resourceCulture);
            }
        }
        
        public static string MapLayer_GoogleRoadUnlicensedName {
            get {
                return ResourceManager.GetString("MapLayer_GoogleRoadUnlicensedName", resourceCulture);
            }
        }
        
        public static string MapLayer_GoogleSatUnlicensedName {
            get {
                return ResourceManager.GetString("MapLayer_GoogleSatUnlicensedName", resourceCulture);
            }
        }
        
        public static string MapLayer_GoogleSatelliteName {
            get {
                return ResourceManager.GetString("MapLayer_GoogleSatelliteName", resourceCulture);
            }
        }
        
        public static string MapLayer_GoogleHybridName {
            get {
                return ResourceManager.GetString("MapLayer_GoogleHybridName", resourceCulture);
            }
        }
        
        public static string MapLayer_GoogleRoadmapName {
            get {
                return ResourceManager.GetString("MapLayer_GoogleRoadmapName", resourceCulture);
            }
        }
        
        public static string MapLayer_GoogleTerrainName {
            get {
                return ResourceManager.GetString("MapLayer_GoogleTerrainName", resourceCulture);
            }
        }
        
        public static string MapLayer_OpenStreetMapName {
            get {
                return ResourceManager.GetString("MapLayer_OpenStreetMapName", resourceCulture);
            }
        }
        
        public static string MapLayer_OpenStreetMapAttribution {
            get {
                return ResourceManager.GetString("MapLayer_OpenStreetMapAttribution", resourceCulture);
            }
        }
        
        public static string MapLayer_OpenTopoMapName {
            get {
                return ResourceManager.GetString("MapLayer_OpenTopoMapName", resourceCulture);
            }
        }
        
        public static string MapLayer_OpenTopoMapAttribution {
            get {
                return ResourceManager.GetString("MapLayer_OpenTopoMapAttribution", resourceCulture);
            }
        }
        
        public static string MapLayer_UsgsNationalMapName {
            get {
                return ResourceManager.GetString("MapLayer_UsgsNationalMapName", resourceCulture);
            }
        }
        
        public static string MapLayer_GoogleAttribution {
            get {
                return ResourceManager.GetString("MapLayer_GoogleAttribution", resourceCulture);
            }
        }
        
        public static string GisExtensions_VerticesFormat {
            get {
                return ResourceManager.GetString("GisExtensions_VerticesFormat", resourceCulture);
            }
        }
        
        public static string GeoPoint_NotCaptured {
            get {
                return ResourceManager.GetString("GeoPoint_NotCaptured", resourceCulture);
            }
        }
        
        public static string GeoPolygon_Vertices {
            get {
                return ResourceManager.GetString("GeoPolygon_Vertices", resourceCulture);
            }
        }
        
        public static string GeoPolygon_ZeroVertices {
            get {
                return ResourceManager.GetString("GeoPolygon_ZeroVertices", resourceCulture);
            }
        }
        
        public static string MoreColors {
            get {
                return ResourceManager.GetString("MoreColors", resourceCulture);
            }
        }
        
        public static string Report_GeneralReport {
            get {
                return ResourceManager.GetString("Report_GeneralReport", resourceCulture);
            }
        }
        
        public static string Report_CombinedReport {
            get {
                return ResourceManager.GetString("Report_CombinedReport", resourceCulture);
            }
        }
        
        public static string Report_ReportSuffix {
            get {
                return ResourceManager.GetString("Report_ReportSuffix", resourceCulture);
            }
        }
        
        public static string GnssStatus_NetworkRtk {
            get {
                return ResourceManager.GetString("GnssStatus_NetworkRtk", resourceCulture);
            }
        }
        
        public static string GnssStatus_CorrectionAgeSec {
            get {
                return ResourceManager.GetString("GnssStatus_CorrectionAgeSec", resourceCulture);
            }
        }
        
        public static string GnssStatus_ApplyingCorrections {
            get {
                return ResourceManager.GetString("GnssStatus_ApplyingCorrections", resourceCulture);
            }
        }
        
        public static string Hierarchy_EditLevel {
            get {
                return ResourceManager.GetString("Hierarchy_EditLevel", resourceCulture);
            }
        }
        
        public static string Hierarchy_UponOpeningProject {
            get {
                return ResourceManager.GetString("Hierarchy_UponOpeningProject", resourceCulture);
            }
        }
        
        public static string Hierarchy_AfterSelectingA {
            get {
                return ResourceManager.GetString("Hierarchy_AfterSelectingA", resourceCulture);
            }
        }
        
        public static string Hierarchy_TheUserWillSelectA {
            get {
                return ResourceManager.GetString("Hierarchy_TheUserWillSelectA", resourceCulture);
            }
        }
        
        public static string RecordType_BlankRecordType {
            get {
                return ResourceManager.GetString("RecordType_BlankRecordType", resourceCulture);
            }
        }
        
        public static string RecordDeletion_DeletingFormat {
            get {
                return ResourceManager.GetString("RecordDeletion_DeletingFormat", resourceCulture);
            }
        }
        
        public static string RecordDeletion_DeletingWithIndexFormat {
            get {
                return ResourceManager.GetString("RecordDeletion_DeletingWithIndexFormat", resourceCulture);
            }
        }
        
        public static string Import_GpsCoordinate {
            get {
                return ResourceManager.GetString("Import_GpsCoordinate", resourceCulture);
            }
        }
        
        public static string NewTrait_ShareExistingFormat {
            get {
                return ResourceManager.GetString("NewTrait_ShareExistingFormat", resourceCulture);
            }
        }
        
        public static string Import_NonDbFile {
            get {
                return ResourceManager.GetString("Import_NonDbFile", resourceCulture);
            }
        }
        
        public static string Import_FromHomeScreen {
            get {
                return ResourceManager.GetString("Import_FromHomeScreen", resourceCulture);
            }
        }
        
        public static string Units_Dynamic {
            get {
                return ResourceManager.GetString("Units_Dynamic", resourceCulture);
            }
        }
        
        public static string Units_Acres {
            get {
                return ResourceManager.GetString("Units_Acres", resourceCulture);
            }
        }
        
        public static string Units_Hectare {
            get {
                return ResourceManager.GetString("Units_Hectare", resourceCulture);
            }
        }
        
        public static string Units_SquareFeet {
            get {
                return ResourceManager.GetString("Units_SquareFeet", resourceCulture);
            }
        }
        
        public static string Units_SquareYards {
            get {
                return ResourceManager.GetString("Units_SquareYards", resourceCulture);
            }
        }
        
        public static string Units_SquareMiles {
            get {
                return ResourceManager.GetString("Units_SquareMiles", resourceCulture);
            }
        }
        
        public static string Units_SquareMeter {
            get {
                return ResourceManager.GetString("Units_SquareMeter", resourceCulture);
            }
        }
        
        public static string Units_SquareKilometers {
            get {
                return ResourceManager.GetString("Units_SquareKilometers", resourceCulture);
            }
        }
        
        public static string CoordSystem_Auto {
            get {
                return ResourceManager.GetString("CoordSystem_Auto", resourceCulture);
            }
        }
        
        public static string CoordSystem_Wgs84Utm {
            get {
                return ResourceManager.GetString("CoordSystem_Wgs84Utm", resourceCulture);
            }
        }
        
        public static string CoordSystem_Other {
            get {
                return ResourceManager.GetString("CoordSystem_Other", resourceCulture);
            }
        }
        
        public static string Rtk_JuniperRtk {
            get {
                return ResourceManager.GetString("Rtk_JuniperRtk", resourceCulture);
            }
        }
        
        public static string MapFeature_CaptureStatusFormat {
            get {
                return ResourceManager.GetString("MapFeature_CaptureStatusFormat", resourceCulture);
            }
        }
        
        public static string Filter_FilteredRecordsFormat {
            get {
                return ResourceManager.GetString("Filter_FilteredRecordsFormat", resourceCulture);
            }
        }
        
        public static string Filter_NestedDisplayFormat {
            get {
                return ResourceManager.GetString("Filter_NestedDisplayFormat", resourceCulture);
            }
        }
        
        public static string Filter_OrOtherFormat {
            get {
                return ResourceManager.GetString("Filter_OrOtherFormat", resourceCulture);
            }
        }
        
        public static string Filter_OrItemFormat {
            get {
                return ResourceManager.GetString("Filter_OrItemFormat", resourceCulture);
            }
        }
        
        public static string Filter_AddRelationshipFilterFormat {
            get {
                return ResourceManager.GetString("Filter_AddRelationshipFilterFormat", resourceCulture);
            }
        }
        
        public static string MapLayer_GoogleDynamicAttributionFormat {
            get {
                return ResourceManager.GetString("MapLayer_GoogleDynamicAttributionFormat", resourceCulture);
            }
        }
        
        public static string Hide {
            get {
                return ResourceManager.GetString("Hide", resourceCulture);
            }
        }
        
        public static string Label_Hide {
            get {
                return ResourceManager.GetString("Label_Hide", resourceCulture);
            }
        }
        
        public static string Label_Show {
            get {
                return ResourceManager.GetString("Label_Show", resourceCulture);
            }
        }
        
        public static string OfflineLayer_ReprojectedAndImportedFormat {
            get {
                return ResourceManager.GetString("OfflineLayer_ReprojectedAndImportedFormat", resourceCulture);
            }
        }
        
        public static string OfflineLayer_ConvertedAndImportedFormat {
            get {
                return ResourceManager.GetString("OfflineLayer_ConvertedAndImportedFormat", resourceCulture);
            }
        }
        
        public static string About_ExperimentalFeaturesFormat {
            get {
                return ResourceManager.GetString("About_ExperimentalFeaturesFormat", resourceCulture);
            }
        }
        
        public static string About_LoggingEnabledFormat {
            get {
                return ResourceManager.GetString("About_LoggingEnabledFormat", resourceCulture);
            }
        }
        
        public static string Sync_ErrorBecauseClauseFormat {
            get {
                return ResourceManager.GetString("Sync_ErrorBecauseClauseFormat", resourceCulture);
            }
        }
        
        public static string Sync_ErrorTableItemClauseFormat {
            get {
                return ResourceManager.GetString("Sync_ErrorTableItemClauseFormat", resourceCulture);
            }
        }
        
        public static string Sync_UserAbortedMessage {
            get {
                return ResourceManager.GetString("Sync_UserAbortedMessage", resourceCulture);
            }
        }
        
        public static string GeoTiff_ProcessingStripFormat {
            get {
                return ResourceManager.GetString("GeoTiff_ProcessingStripFormat", resourceCulture);
            }
        }
        
        public static string Validation_FieldRequiredFormat {
            get {
                return ResourceManager.GetString("Validation_FieldRequiredFormat", resourceCulture);
            }
        }
        
        public static string Validation_FieldInvalidFormat {
            get {
                return ResourceManager.GetString("Validation_FieldInvalidFormat", resourceCulture);
            }
        }
        
        public static string Date_Yesterday {
            get {
                return ResourceManager.GetString("Date_Yesterday", resourceCulture);
            }
        }
        
        public static string Date_YesterdayAtFormat {
            get {
                return ResourceManager.GetString("Date_YesterdayAtFormat", resourceCulture);
            }
        }
        
        public static string Date_Today {
            get {
                return ResourceManager.GetString("Date_Today", resourceCulture);
            }
        }
        
        public static string Date_Tomorrow {
            get {
                return ResourceManager.GetString("Date_Tomorrow", resourceCulture);
            }
        }
        
        public static string Date_TomorrowAtFormat {
            get {
                return ResourceManager.GetString("Date_TomorrowAtFormat", resourceCulture);
            }
        }
        
        public static string Column_Perimeter {
            get {
                return ResourceManager.GetString("Column_Perimeter", resourceCulture);
            }
        }
        
        public static string Column_Area {
            get {
                return ResourceManager.GetString("Column_Area", resourceCulture);
            }
        }
        
        public static string Column_Distance {
            get {
                return ResourceManager.GetString("Column_Distance", resourceCulture);
            }
        }
        
        public static string Column_Unknown {
            get {
                return ResourceManager.GetString("Column_Unknown", resourceCulture);
            }
        }
        
        public static string IndefiniteArticle_An {
            get {
                return ResourceManager.GetString("IndefiniteArticle_An", resourceCulture);
            }
        }
        
        public static string IndefiniteArticle_A {
            get {
                return ResourceManager.GetString("IndefiniteArticle_A", resourceCulture);
            }
        }
        
        public static string Export_FailedGeometryFormat {
            get {
                return ResourceManager.GetString("Export_FailedGeometryFormat", resourceCulture);
            }
        }
        
        public static string ReferenceLayer_ErrorCountFormat {
            get {
                return ResourceManager.GetString("ReferenceLayer_ErrorCountFormat", resourceCulture);
            }
        }
        
        public static string Gnss_FixLost {
            get {
                return ResourceManager.GetString("Gnss_FixLost", resourceCulture);
            }
        }
        
        public static string MapLayer_ReprojectionWarningFormat {
            get {
                return ResourceManager.GetString("MapLayer_ReprojectionWarningFormat", resourceCulture);
            }
        }
        
        public static string Project_ConfirmDeleteFormat {
            get {
                return ResourceManager.GetString("Project_ConfirmDeleteFormat", resourceCulture);
            }
        }
        
        public static string Project_ConfirmDeleteTitle {
            get {
                return ResourceManager.GetString("Project_ConfirmDeleteTitle", resourceCulture);
            }
        }
        
        public static string RecordType_CannotDeleteRelationshipFormat {
            get {
                return ResourceManager.GetString("RecordType_CannotDeleteRelationshipFormat", resourceCulture);
            }
        }
        
        public static string Recurrence_Hour {
            get {
                return ResourceManager.GetString("Recurrence_Hour", resourceCulture);
            }
        }
        
        public static string Recurrence_Day {
            get {
                return ResourceManager.GetString("Recurrence_Day", resourceCulture);
            }
        }
        
        public static string Recurrence_Week {
            get {
                return ResourceManager.GetString("Recurrence_Week", resourceCulture);
            }
        }
        
        public static string Recurrence_Month {
            get {
                return ResourceManager.GetString("Recurrence_Month", resourceCulture);
            }
        }
        
        public static string Recurrence_Year {
            get {
                return ResourceManager.GetString("Recurrence_Year", resourceCulture);
            }
        }
        
        public static string Recurrence_Hours {
            get {
                return ResourceManager.GetString("Recurrence_Hours", resourceCulture);
            }
        }
        
        public static string Recurrence_Days {
            get {
                return ResourceManager.GetString("Recurrence_Days", resourceCulture);
            }
        }
        
        public static string Recurrence_Weeks {
            get {
                return ResourceManager.GetString("Recurrence_Weeks", resourceCulture);
            }
        }
        
        public static string Recurrence_Months {
            get {
                return ResourceManager.GetString("Recurrence_Months", resourceCulture);
            }
        }
        
        public static string Recurrence_Years {
            get {
                return ResourceManager.GetString("Recurrence_Years", resourceCulture);
            }
        }
        
        public static string Recurrence_OccurrenceSingularFormat {
            get {
                return ResourceManager.GetString("Recurrence_OccurrenceSingularFormat", resourceCulture);
            }
        }
        
        public static string Recurrence_OccurrencePluralFormat {
            get {
                return ResourceManager.GetString("Recurrence_OccurrencePluralFormat", resourceCulture);
            }
        }
        
        public static string Recurrence_StartNotSet {
            get {
                return ResourceManager.GetString("Recurrence_StartNotSet", resourceCulture);
            }
        }
        
        public static string MeasureToolDistance {
            get {
                return ResourceManager.GetString("MeasureToolDistance", resourceCulture);
            }
        }
        
        public static string Shortcut_PinLabel {
            get {
                return ResourceManager.GetString("Shortcut_PinLabel", resourceCulture);
            }
        }
        
        public static string Shortcut_UnpinLabel {
            get {
                return ResourceManager.GetString("Shortcut_UnpinLabel", resourceCulture);
            }
        }
        
        public static string MeasureToolCircle {
            get {
                return ResourceManager.GetString("MeasureToolCircle", resourceCulture);
            }
        }
        
        public static string Shortcut_PinHint {
            get {
                return ResourceManager.GetString("Shortcut_PinHint", resourceCulture);
            }
        }
        
        public static string MeasureToolPolygon {
            get {
                return ResourceManager.GetString("MeasureToolPolygon", resourceCulture);
            }
        }
        
        public static string Shortcut_PinnedHint {
            get {
                return ResourceManager.GetString("Shortcut_PinnedHint", resourceCulture);
            }
        }
        
        public static string Shortcut_FastMapLabel {
            get {
                return ResourceManager.GetString("Shortcut_FastMapLabel", resourceCulture);
            }
        }
        
        public static string MeasureToolPath {
            get {
                return ResourceManager.GetString("MeasureToolPath", resourceCulture);
            }
        }
        
        public static string Shortcut_FastMapReadyHint {
            get {
                return ResourceManager.GetString("Shortcut_FastMapReadyHint", resourceCulture);
            }
        }
        
        public static string MeasureHintDistance {
            get {
                return ResourceManager.GetString("MeasureHintDistance", resourceCulture);
            }
        }
        
        public static string Shortcut_NotAvailable {
            get {
                return ResourceManager.GetString("Shortcut_NotAvailable", resourceCulture);
            }
        }
        
        public static string Shortcut_NotAvailableMultiPoint {
            get {
                return ResourceManager.GetString("Shortcut_NotAvailableMultiPoint", resourceCulture);
            }
        }
        
        public static string MeasureHintCircle {
            get {
                return ResourceManager.GetString("MeasureHintCircle", resourceCulture);
            }
        }
        
        public static string Shortcut_NotAvailableRequiredFields {
            get {
                return ResourceManager.GetString("Shortcut_NotAvailableRequiredFields", resourceCulture);
            }
        }
        
        public static string MeasureHintPolygon {
            get {
                return ResourceManager.GetString("MeasureHintPolygon", resourceCulture);
            }
        }
        
        public static string Shortcut_NotAvailableNoPoint {
            get {
                return ResourceManager.GetString("Shortcut_NotAvailableNoPoint", resourceCulture);
            }
        }
        
        public static string Shortcut_RemoveLabel {
            get {
                return ResourceManager.GetString("Shortcut_RemoveLabel", resourceCulture);
            }
        }
        
        public static string MeasureHintPath {
            get {
                return ResourceManager.GetString("MeasureHintPath", resourceCulture);
            }
        }
        
        public static string MeasureSnap {
            get {
                return ResourceManager.GetString("MeasureSnap", resourceCulture);
            }
        }
        
        public static string MeasureSnapOn {
            get {
                return ResourceManager.GetString("MeasureSnapOn", resourceCulture);
            }
        }
        
        public static string MeasureSnapOff {
            get {
                return ResourceManager.GetString("MeasureSnapOff", resourceCulture);
            }
        }
        
        public static string MeasureDisplayUnits {
            get {
                return ResourceManager.GetString("MeasureDisplayUnits", resourceCulture);
            }
        }
        
        public static string MeasureGroupLength {
            get {
                return ResourceManager.GetString("MeasureGroupLength", resourceCulture);
            }
        }
        
        public static string MeasureGroupArea {
            get {
                return ResourceManager.GetString("MeasureGroupArea", resourceCulture);
            }
        }
        
        public static string MeasureGroupBearing {
            get {
                return ResourceManager.GetString("MeasureGroupBearing", resourceCulture);
            }
        }
        
        public static string MeasureUnitDynamic {
            get {
                return ResourceManager.GetString("MeasureUnitDynamic", resourceCulture);
            }
        }
        
        public static string MeasureQualifierImperial {
            get {
                return ResourceManager.GetString("MeasureQualifierImperial", resourceCulture);
            }
        }
        
        public static string MeasureQualifierMetric {
            get {
                return ResourceManager.GetString("MeasureQualifierMetric", resourceCulture);
            }
        }
        
        public static string MeasureUnitDynamicImperial {
            get {
                return ResourceManager.GetString("MeasureUnitDynamicImperial", resourceCulture);
            }
        }
        
        public static string MeasureUnitDynamicMetric {
            get {
                return ResourceManager.GetString("MeasureUnitDynamicMetric", resourceCulture);
            }
        }
        
        public static string MeasureUnitFeet {
            get {
                return ResourceManager.GetString("MeasureUnitFeet", resourceCulture);
            }
        }
        
        public static string MeasureUnitYards {
            get {
                return ResourceManager.GetString("MeasureUnitYards", resourceCulture);
            }
        }
        
        public static string MeasureUnitMiles {
            get {
                return ResourceManager.GetString("MeasureUnitMiles", resourceCulture);
            }
        }
        
        public static string MeasureUnitMeters {
            get {
                return ResourceManager.GetString("MeasureUnitMeters", resourceCulture);
            }
        }
        
        public static string MeasureUnitKilometers {
            get {
                return ResourceManager.GetString("MeasureUnitKilometers", resourceCulture);
            }
        }
        
        public static string MeasureUnitAcres {
            get {
                return ResourceManager.GetString("MeasureUnitAcres", resourceCulture);
            }
        }
        
        public static string MeasureUnitSquareFeet {
            get {
                return ResourceManager.GetString("MeasureUnitSquareFeet", resourceCulture);
            }
        }
        
        public static string MeasureUnitSquareYards {
            get {
                return ResourceManager.GetString("MeasureUnitSquareYards", resourceCulture);
            }
        }
        
        public static string MeasureUnitSquareMiles {
            get {
                return ResourceManager.GetString("MeasureUnitSquareMiles", resourceCulture);
            }
        }
        
        public static string MeasureUnitSquareMeters {
            get {
                return ResourceManager.GetString("MeasureUnitSquareMeters", resourceCulture);
            }
        }
        
        public static string MeasureUnitHectares {
            get {
                return ResourceManager.GetString("MeasureUnitHectares", resourceCulture);
            }
        }
        
        public static string MeasureUnitSquareKilometers {
            get {
                return ResourceManager.GetString("MeasureUnitSquareKilometers", resourceCulture);
            }
        }
        
        public static string MeasureBearingQuadrant {
            get {
                return ResourceManager.GetString("MeasureBearingQuadrant", resourceCulture);
            }
        }
        
        public static string MeasureBearingQuadrantDms {
            get {
                return ResourceManager.GetString("MeasureBearingQuadrantDms", resourceCulture);
            }
        }
        
        public static string MeasureBearingAzimuth {
            get {
                return ResourceManager.GetString("MeasureBearingAzimuth", resourceCulture);
            }
        }
        
        public static string MeasureBearingFrom {
            get {
                return ResourceManager.GetString("MeasureBearingFrom", resourceCulture);
            }
        }
        
        public static string MeasureBearingTo {
            get {
                return ResourceManager.GetString("MeasureBearingTo", resourceCulture);
            }
        }
        
        public static string MeasurePlacePoint {
            get {
                return ResourceManager.GetString("MeasurePlacePoint", resourceCulture);
            }
        }
        
        public static string MeasurePlaceOnNode {
            get {
                return ResourceManager.GetString("MeasurePlaceOnNode", resourceCulture);
            }
        }
        
        public static string MeasureHelpSubtitle {
            get {
                return ResourceManager.GetString("MeasureHelpSubtitle", resourceCulture);
            }
        }
        
        public static string MeasureHelpInShort {
            get {
                return ResourceManager.GetString("MeasureHelpInShort", resourceCulture);
            }
        }
        
        public static string MeasureHelpReadouts {
            get {
                return ResourceManager.GetString("MeasureHelpReadouts", resourceCulture);
            }
        }
        
        public static string MeasureHelpComputed {
            get {
                return ResourceManager.GetString("MeasureHelpComputed", resourceCulture);
            }
        }
        
        public static string MeasureNoteHorizontalHeading {
            get {
                return ResourceManager.GetString("MeasureNoteHorizontalHeading", resourceCulture);
            }
        }
        
        public static string MeasureNoteHorizontalBody {
            get {
                return ResourceManager.GetString("MeasureNoteHorizontalBody", resourceCulture);
            }
        }
        
        public static string MeasureNoteGeodesicHeading {
            get {
                return ResourceManager.GetString("MeasureNoteGeodesicHeading", resourceCulture);
            }
        }
        
        public static string MeasureNoteGeodesicBody {
            get {
                return ResourceManager.GetString("MeasureNoteGeodesicBody", resourceCulture);
            }
        }
        
        public static string Shortcut_RenameErrorMessage {
            get {
                return ResourceManager.GetString("Shortcut_RenameErrorMessage", resourceCulture);
            }
        }
        
        public static string MeasureNoteSnappingHeading {
            get {
                return ResourceManager.GetString("MeasureNoteSnappingHeading", resourceCulture);
            }
        }
        
        public static string Shortcut_RenameErrorTitle {
            get {
                return ResourceManager.GetString("Shortcut_RenameErrorTitle", resourceCulture);
            }
        }
        
        public static string MeasureNoteSnappingBody {
            get {
                return ResourceManager.GetString("MeasureNoteSnappingBody", resourceCulture);
            }
        }
        
        public static string Shortcut_RenameNameRequired {
            get {
                return ResourceManager.GetString("Shortcut_RenameNameRequired", resourceCulture);
            }
        }
        
        public static string MeasureNoteUnitsHeading {
            get {
                return ResourceManager.GetString("MeasureNoteUnitsHeading", resourceCulture);
            }
        }
        
        public static string Shortcut_RecordCreatedBanner {
            get {
                return ResourceManager.GetString("Shortcut_RecordCreatedBanner", resourceCulture);
            }
        }
        
        public static string MeasureNoteUnitsBody {
            get {
                return ResourceManager.GetString("MeasureNoteUnitsBody", resourceCulture);
            }
        }
        
        public static string Shortcut_ShowTooltip {
            get {
                return ResourceManager.GetString("Shortcut_ShowTooltip", resourceCulture);
            }
        }
        
        public static string MeasureDistanceInShort {
            get {
                return ResourceManager.GetString("MeasureDistanceInShort", resourceCulture);
            }
        }
        
        public static string Shortcut_HideTooltip {
            get {
                return ResourceManager.GetString("Shortcut_HideTooltip", resourceCulture);
            }
        }
        
        public static string Shortcut_GotIt {
            get {
                return ResourceManager.GetString("Shortcut_GotIt", resourceCulture);
            }
        }
        
        public static string MeasureCircleInShort {
            get {
                return ResourceManager.GetString("MeasureCircleInShort", resourceCulture);
            }
        }
        
        public static string RecordTypeSelector_FastMapTooltip {
            get {
                return ResourceManager.GetString("RecordTypeSelector_FastMapTooltip", resourceCulture);
            }
        }
        
        public static string MeasurePolygonInShort {
            get {
                return ResourceManager.GetString("MeasurePolygonInShort", resourceCulture);
            }
        }
    }
}
