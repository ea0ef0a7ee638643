namespace Galsanex.Properties {
    
    
    public partial class StringResources {

        public static string RecordTypeSelector_FastMapFilterMessage {
            get {
                return ResourceManager.GetString("RecordTypeSelector_FastMapFilterMessage", resourceCulture);
            }
        }

        public static string Coachmark_FastMapTitle {
            get {
                return ResourceManager.GetString("Coachmark_FastMapTitle", resourceCulture);
            }
        }

        public static string MeasurePathInShort {
            get {
                return ResourceManager.GetString("MeasurePathInShort", resourceCulture);
            }
        }

        public static string Coachmark_FastMapBody {
            get {
                return ResourceManager.GetString("Coachmark_FastMapBody", resourceCulture);
            }
        }

        public static string MeasureReadoutDistance {
            get {
                return ResourceManager.GetString("MeasureReadoutDistance", resourceCulture);
            }
        }

        public static string Coachmark_NotCapturableTitle {
            get {
                return ResourceManager.GetString("Coachmark_NotCapturableTitle", resourceCulture);
            }
        }

        public static string Coachmark_NotCapturableBodyMultiPoint {
            get {
                return ResourceManager.GetString("Coachmark_NotCapturableBodyMultiPoint", resourceCulture);
            }
        }

        public static string MeasureReadoutTotalLength {
            get {
                return ResourceManager.GetString("MeasureReadoutTotalLength", resourceCulture);
            }
        }

        public static string Coachmark_NotCapturableBodyRequiredFields {
            get {
                return ResourceManager.GetString("Coachmark_NotCapturableBodyRequiredFields", resourceCulture);
            }
        }

        public static string MeasureReadoutSegments {
            get {
                return ResourceManager.GetString("MeasureReadoutSegments", resourceCulture);
            }
        }

        public static string Coachmark_NotCapturableBodyNoPoint {
            get {
                return ResourceManager.GetString("Coachmark_NotCapturableBodyNoPoint", resourceCulture);
            }
        }

        public static string MeasureReadoutFinalHeading {
            get {
                return ResourceManager.GetString("MeasureReadoutFinalHeading", resourceCulture);
            }
        }

        public static string Coachmark_NoGpsTitle {
            get {
                return ResourceManager.GetString("Coachmark_NoGpsTitle", resourceCulture);
            }
        }

        public static string MeasureReadoutRadius {
            get {
                return ResourceManager.GetString("MeasureReadoutRadius", resourceCulture);
            }
        }

        public static string MeasureReadoutArea {
            get {
                return ResourceManager.GetString("MeasureReadoutArea", resourceCulture);
            }
        }

        public static string MeasureReadoutCircumference {
            get {
                return ResourceManager.GetString("MeasureReadoutCircumference", resourceCulture);
            }
        }

        public static string MeasureReadoutPerimeter {
            get {
                return ResourceManager.GetString("MeasureReadoutPerimeter", resourceCulture);
            }
        }

        public static string MeasureReadoutVertices {
            get {
                return ResourceManager.GetString("MeasureReadoutVertices", resourceCulture);
            }
        }

        public static string MeasureReadoutTracedLength {
            get {
                return ResourceManager.GetString("MeasureReadoutTracedLength", resourceCulture);
            }
        }

        public static string MeasureReadoutPoints {
            get {
                return ResourceManager.GetString("MeasureReadoutPoints", resourceCulture);
            }
        }

        public static string MeasureReadoutTotalLengthDetail {
            get {
                return ResourceManager.GetString("MeasureReadoutTotalLengthDetail", resourceCulture);
            }
        }

        public static string MeasureReadoutSegmentsDetail {
            get {
                return ResourceManager.GetString("MeasureReadoutSegmentsDetail", resourceCulture);
            }
        }

        public static string MeasureReadoutFinalHeadingDetail {
            get {
                return ResourceManager.GetString("MeasureReadoutFinalHeadingDetail", resourceCulture);
            }
        }

        public static string MeasureReadoutRadiusDetail {
            get {
                return ResourceManager.GetString("MeasureReadoutRadiusDetail", resourceCulture);
            }
        }

        public static string MeasureReadoutCircleAreaDetail {
            get {
                return ResourceManager.GetString("MeasureReadoutCircleAreaDetail", resourceCulture);
            }
        }

        public static string MeasureReadoutCircumferenceDetail {
            get {
                return ResourceManager.GetString("MeasureReadoutCircumferenceDetail", resourceCulture);
            }
        }

        public static string MeasureReadoutPolygonAreaDetail {
            get {
                return ResourceManager.GetString("MeasureReadoutPolygonAreaDetail", resourceCulture);
            }
        }

        public static string MeasureReadoutPerimeterDetail {
            get {
                return ResourceManager.GetString("MeasureReadoutPerimeterDetail", resourceCulture);
            }
        }

        public static string MeasureReadoutVerticesDetail {
            get {
                return ResourceManager.GetString("MeasureReadoutVerticesDetail", resourceCulture);
            }
        }

        public static string MeasureReadoutTracedLengthDetail {
            get {
                return ResourceManager.GetString("MeasureReadoutTracedLengthDetail", resourceCulture);
            }
        }

        public static string MeasureReadoutPointsDetail {
            get {
                return ResourceManager.GetString("MeasureReadoutPointsDetail", resourceCulture);
            }
        }

        public static string MeasureNoteCircleMathHeading {
            get {
                return ResourceManager.GetString("MeasureNoteCircleMathHeading", resourceCulture);
            }
        }

        public static string MeasureNoteCircleMathBody {
            get {
                return ResourceManager.GetString("MeasureNoteCircleMathBody", resourceCulture);
            }
        }

        public static string MeasureNoteSamplingHeading {
            get {
                return ResourceManager.GetString("MeasureNoteSamplingHeading", resourceCulture);
            }
        }

        public static string MeasureNoteSamplingBody {
            get {
                return ResourceManager.GetString("MeasureNoteSamplingBody", resourceCulture);
            }
        }

        public static string MeasureFeatureFallback {
            get {
                return ResourceManager.GetString("MeasureFeatureFallback", resourceCulture);
            }
        }

        public static string MeasureActionInfo {
            get {
                return ResourceManager.GetString("MeasureActionInfo", resourceCulture);
            }
        }

        public static string MeasureActionUndo {
            get {
                return ResourceManager.GetString("MeasureActionUndo", resourceCulture);
            }
        }

        public static string MeasureActionClear {
            get {
                return ResourceManager.GetString("MeasureActionClear", resourceCulture);
            }
        }

        public static string MeasureActionCrosshair {
            get {
                return ResourceManager.GetString("MeasureActionCrosshair", resourceCulture);
            }
        }

        public static string MeasureActionClose {
            get {
                return ResourceManager.GetString("MeasureActionClose", resourceCulture);
            }
        }

        public static string Coachmark_NoGpsBody {
            get {
                return ResourceManager.GetString("Coachmark_NoGpsBody", resourceCulture);
            }
        }

        public static string FileGeodatabaseIncludeAttachmentsDescription {
            get {
                return ResourceManager.GetString("FileGeodatabaseIncludeAttachmentsDescription", resourceCulture);
            }
        }

        public static string GeodatabaseConversionDescription {
            get {
                return ResourceManager.GetString("GeodatabaseConversionDescription", resourceCulture);
            }
        }

        public static string GeodatabaseConversionRequestedFormat {
            get {
                return ResourceManager.GetString("GeodatabaseConversionRequestedFormat", resourceCulture);
            }
        }

        public static string GeodatabaseConversionRequiresCloudMessage {
            get {
                return ResourceManager.GetString("GeodatabaseConversionRequiresCloudMessage", resourceCulture);
            }
        }

        public static string UploadingExportStatus {
            get {
                return ResourceManager.GetString("UploadingExportStatus", resourceCulture);
            }
        }

        public static string GeodatabaseConversionOnlinePromptTitle {
            get {
                return ResourceManager.GetString("GeodatabaseConversionOnlinePromptTitle", resourceCulture);
            }
        }

        public static string GeodatabaseConversionOnlinePromptMessage {
            get {
                return ResourceManager.GetString("GeodatabaseConversionOnlinePromptMessage", resourceCulture);
            }
        }

        public static string GeodatabaseConvertOnlineAction {
            get {
                return ResourceManager.GetString("GeodatabaseConvertOnlineAction", resourceCulture);
            }
        }

        public static string GeodatabaseConversionRequestedTitle {
            get {
                return ResourceManager.GetString("GeodatabaseConversionRequestedTitle", resourceCulture);
            }
        }

        public static string SortOption_Name {
            get {
                return ResourceManager.GetString("SortOption_Name", resourceCulture);
            }
        }

        public static string SortOption_Created {
            get {
                return ResourceManager.GetString("SortOption_Created", resourceCulture);
            }
        }

        public static string SortOption_Updated {
            get {
                return ResourceManager.GetString("SortOption_Updated", resourceCulture);
            }
        }

        public static string SortOption_RecordDate {
            get {
                return ResourceManager.GetString("SortOption_RecordDate", resourceCulture);
            }
        }

        public static string MultiSelect_Filter {
            get {
                return ResourceManager.GetString("MultiSelect_Filter", resourceCulture);
            }
        }

        public static string MultiSelect_Delete {
            get {
                return ResourceManager.GetString("MultiSelect_Delete", resourceCulture);
            }
        }

        public static string MultiSelect_Edit {
            get {
                return ResourceManager.GetString("MultiSelect_Edit", resourceCulture);
            }
        }

        public static string MultiSelect_View {
            get {
                return ResourceManager.GetString("MultiSelect_View", resourceCulture);
            }
        }

        public static string MultiSelect_Feed {
            get {
                return ResourceManager.GetString("MultiSelect_Feed", resourceCulture);
            }
        }

        public static string MultiSelect_BulkAdd {
            get {
                return ResourceManager.GetString("MultiSelect_BulkAdd", resourceCulture);
            }
        }

        public static string TemplateDesigner_EditTemplateDetails {
            get {
                return ResourceManager.GetString("TemplateDesigner_EditTemplateDetails", resourceCulture);
            }
        }

        public static string Relationship_NewRelatedTableOption {
            get {
                return ResourceManager.GetString("Relationship_NewRelatedTableOption", resourceCulture);
            }
        }

        public static string Relationship_CardinalityManyToOne {
            get {
                return ResourceManager.GetString("Relationship_CardinalityManyToOne", resourceCulture);
            }
        }

        public static string Relationship_CardinalityOneToMany {
            get {
                return ResourceManager.GetString("Relationship_CardinalityOneToMany", resourceCulture);
            }
        }

        public static string Relationship_CardinalityManyToMany {
            get {
                return ResourceManager.GetString("Relationship_CardinalityManyToMany", resourceCulture);
            }
        }

        public static string Relationship_CardinalityOneToOne {
            get {
                return ResourceManager.GetString("Relationship_CardinalityOneToOne", resourceCulture);
            }
        }

        public static string Relationship_SelectARelatedType {
            get {
                return ResourceManager.GetString("Relationship_SelectARelatedType", resourceCulture);
            }
        }

        public static string Relationship_RelatedTable {
            get {
                return ResourceManager.GetString("Relationship_RelatedTable", resourceCulture);
            }
        }

        public static string Relationship_Subsection {
            get {
                return ResourceManager.GetString("Relationship_Subsection", resourceCulture);
            }
        }

        public static string Relationship_SmartMany {
            get {
                return ResourceManager.GetString("Relationship_SmartMany", resourceCulture);
            }
        }

        public static string Relationship_SmartA {
            get {
                return ResourceManager.GetString("Relationship_SmartA", resourceCulture);
            }
        }

        public static string Relationship_SmartCanRelateToAnIndividual {
            get {
                return ResourceManager.GetString("Relationship_SmartCanRelateToAnIndividual", resourceCulture);
            }
        }

        public static string Relationship_SmartButAnIndividual {
            get {
                return ResourceManager.GetString("Relationship_SmartButAnIndividual", resourceCulture);
            }
        }

        public static string Relationship_SmartOnlyRelatesTo1 {
            get {
                return ResourceManager.GetString("Relationship_SmartOnlyRelatesTo1", resourceCulture);
            }
        }

        public static string Relationship_SmartCanRelateToMany {
            get {
                return ResourceManager.GetString("Relationship_SmartCanRelateToMany", resourceCulture);
            }
        }

        public static string Relationship_SmartAndA {
            get {
                return ResourceManager.GetString("Relationship_SmartAndA", resourceCulture);
            }
        }

        public static string Relationship_SmartCanOnlyHave1 {
            get {
                return ResourceManager.GetString("Relationship_SmartCanOnlyHave1", resourceCulture);
            }
        }

        public static string Relationship_ShowRelatedTableTabFormat {
            get {
                return ResourceManager.GetString("Relationship_ShowRelatedTableTabFormat", resourceCulture);
            }
        }

        public static string Relationship_ShowSubsectionTabFormat {
            get {
                return ResourceManager.GetString("Relationship_ShowSubsectionTabFormat", resourceCulture);
            }
        }

        public static string Relationship_UnselectedRecordType {
            get {
                return ResourceManager.GetString("Relationship_UnselectedRecordType", resourceCulture);
            }
        }

        public static string MultiSelect_Deselect {
            get {
                return ResourceManager.GetString("MultiSelect_Deselect", resourceCulture);
            }
        }

        public static string MultiSelect_MoveUp {
            get {
                return ResourceManager.GetString("MultiSelect_MoveUp", resourceCulture);
            }
        }

        public static string MultiSelect_MoveDown {
            get {
                return ResourceManager.GetString("MultiSelect_MoveDown", resourceCulture);
            }
        }

        public static string MultiSelect_MoveTop {
            get {
                return ResourceManager.GetString("MultiSelect_MoveTop", resourceCulture);
            }
        }

        public static string MultiSelect_MoveBottom {
            get {
                return ResourceManager.GetString("MultiSelect_MoveBottom", resourceCulture);
            }
        }

        public static string MultiSelect_Export {
            get {
                return ResourceManager.GetString("MultiSelect_Export", resourceCulture);
            }
        }

        public static string MultiSelect_Copy {
            get {
                return ResourceManager.GetString("MultiSelect_Copy", resourceCulture);
            }
        }

        public static string HomeScreen_Start {
            get {
                return ResourceManager.GetString("HomeScreen_Start", resourceCulture);
            }
        }

        public static string HomeScreen_Reports {
            get {
                return ResourceManager.GetString("HomeScreen_Reports", resourceCulture);
            }
        }

        public static string HomeScreen_Search {
            get {
                return ResourceManager.GetString("HomeScreen_Search", resourceCulture);
            }
        }

        public static string ProjectFolder_Move {
            get {
                return ResourceManager.GetString("ProjectFolder_Move", resourceCulture);
            }
        }

        public static string RecordTypeTrait_EditRecordType {
            get {
                return ResourceManager.GetString("RecordTypeTrait_EditRecordType", resourceCulture);
            }
        }

        public static string RefLayer_DeleteFromCloud {
            get {
                return ResourceManager.GetString("RefLayer_DeleteFromCloud", resourceCulture);
            }
        }

        public static string TemplateDesigner_Group {
            get {
                return ResourceManager.GetString("TemplateDesigner_Group", resourceCulture);
            }
        }

        public static string TemplateDesigner_Ungroup {
            get {
                return ResourceManager.GetString("TemplateDesigner_Ungroup", resourceCulture);
            }
        }

        public static string TemplateDesigner_MoveUp {
            get {
                return ResourceManager.GetString("TemplateDesigner_MoveUp", resourceCulture);
            }
        }

        public static string TemplateDesigner_MoveDown {
            get {
                return ResourceManager.GetString("TemplateDesigner_MoveDown", resourceCulture);
            }
        }

        public static string TemplateDesigner_Deselect {
            get {
                return ResourceManager.GetString("TemplateDesigner_Deselect", resourceCulture);
            }
        }

        public static string Project_TypeLocal {
            get {
                return ResourceManager.GetString("Project_TypeLocal", resourceCulture);
            }
        }

        public static string Project_TypeCloud {
            get {
                return ResourceManager.GetString("Project_TypeCloud", resourceCulture);
            }
        }

        public static string TraitEditor_Find {
            get {
                return ResourceManager.GetString("TraitEditor_Find", resourceCulture);
            }
        }

        public static string TraitEditor_New {
            get {
                return ResourceManager.GetString("TraitEditor_New", resourceCulture);
            }
        }

        public static string TraitEditor_View {
            get {
                return ResourceManager.GetString("TraitEditor_View", resourceCulture);
            }
        }

        public static string Hierarchy_EditLevelFormat {
            get {
                return ResourceManager.GetString("Hierarchy_EditLevelFormat", resourceCulture);
            }
        }

        public static string RefLayer_UploadToCloud {
            get {
                return ResourceManager.GetString("RefLayer_UploadToCloud", resourceCulture);
            }
        }

        public static string RefLayer_UploadAndReplace {
            get {
                return ResourceManager.GetString("RefLayer_UploadAndReplace", resourceCulture);
            }
        }

        public static string RefLayer_DownloadAndReplace {
            get {
                return ResourceManager.GetString("RefLayer_DownloadAndReplace", resourceCulture);
            }
        }

        public static string ManualCoordinate_ElevationHae {
            get {
                return ResourceManager.GetString("ManualCoordinate_ElevationHae", resourceCulture);
            }
        }

        public static string ManualCoordinate_ElevationMsl {
            get {
                return ResourceManager.GetString("ManualCoordinate_ElevationMsl", resourceCulture);
            }
        }

        public static string VerticalDatum_DownloadingGeoidFormat {
            get {
                return ResourceManager.GetString("VerticalDatum_DownloadingGeoidFormat", resourceCulture);
            }
        }

        public static string VerticalDatum_Ellipsoidal {
            get {
                return ResourceManager.GetString("VerticalDatum_Ellipsoidal", resourceCulture);
            }
        }

        public static string VerticalDatum_EllipsoidalDescription {
            get {
                return ResourceManager.GetString("VerticalDatum_EllipsoidalDescription", resourceCulture);
            }
        }

        public static string VerticalDatum_GeoidCoverageFormat {
            get {
                return ResourceManager.GetString("VerticalDatum_GeoidCoverageFormat", resourceCulture);
            }
        }

        public static string VerticalDatum_GeoidDownloadFailedFormat {
            get {
                return ResourceManager.GetString("VerticalDatum_GeoidDownloadFailedFormat", resourceCulture);
            }
        }

        public static string VerticalDatum_GeoidModel {
            get {
                return ResourceManager.GetString("VerticalDatum_GeoidModel", resourceCulture);
            }
        }

        public static string VerticalDatum_GeoidModelDescription {
            get {
                return ResourceManager.GetString("VerticalDatum_GeoidModelDescription", resourceCulture);
            }
        }

        public static string VerticalDatum_GeoidModelRequiredMessage {
            get {
                return ResourceManager.GetString("VerticalDatum_GeoidModelRequiredMessage", resourceCulture);
            }
        }

        public static string VerticalDatum_GeoidModelRequiredTitle {
            get {
                return ResourceManager.GetString("VerticalDatum_GeoidModelRequiredTitle", resourceCulture);
            }
        }

        public static string VerticalDatum_GeoidNotAppliedWarningFormat {
            get {
                return ResourceManager.GetString("VerticalDatum_GeoidNotAppliedWarningFormat", resourceCulture);
            }
        }

        public static string VerticalDatum_ReceiverOrthometric {
            get {
                return ResourceManager.GetString("VerticalDatum_ReceiverOrthometric", resourceCulture);
            }
        }

        public static string VerticalDatum_ReceiverOrthometricDescription {
            get {
                return ResourceManager.GetString("VerticalDatum_ReceiverOrthometricDescription", resourceCulture);
            }
        }

        public static string VerticalDatum_SearchGeoidModels {
            get {
                return ResourceManager.GetString("VerticalDatum_SearchGeoidModels", resourceCulture);
            }
        }

        public static string VerticalDatum_SelectGeoidModelAction {
            get {
                return ResourceManager.GetString("VerticalDatum_SelectGeoidModelAction", resourceCulture);
            }
        }

        public static string FileFormat_Pdf {
            get {
                return ResourceManager.GetString("FileFormat_Pdf", resourceCulture);
            }
        }

        public static string FileFormat_Excel {
            get {
                return ResourceManager.GetString("FileFormat_Excel", resourceCulture);
            }
        }

        public static string FileFormat_Json {
            get {
                return ResourceManager.GetString("FileFormat_Json", resourceCulture);
            }
        }

        public static string FileFormat_Csv {
            get {
                return ResourceManager.GetString("FileFormat_Csv", resourceCulture);
            }
        }

        public static string FileFormat_Txt {
            get {
                return ResourceManager.GetString("FileFormat_Txt", resourceCulture);
            }
        }

        public static string FileFormat_KmlKmz {
            get {
                return ResourceManager.GetString("FileFormat_KmlKmz", resourceCulture);
            }
        }

        public static string FileFormat_MbTiles {
            get {
                return ResourceManager.GetString("FileFormat_MbTiles", resourceCulture);
            }
        }

        public static string FileFormat_GeoPackage {
            get {
                return ResourceManager.GetString("FileFormat_GeoPackage", resourceCulture);
            }
        }

        public static string FileFormat_GeoJson {
            get {
                return ResourceManager.GetString("FileFormat_GeoJson", resourceCulture);
            }
        }

        public static string FileFormat_Shapefile {
            get {
                return ResourceManager.GetString("FileFormat_Shapefile", resourceCulture);
            }
        }

        public static string FileFormat_Dxf {
            get {
                return ResourceManager.GetString("FileFormat_Dxf", resourceCulture);
            }
        }

        public static string FileFormat_FileGeodatabase {
            get {
                return ResourceManager.GetString("FileFormat_FileGeodatabase", resourceCulture);
            }
        }

        public static string FileFormat_Database {
            get {
                return ResourceManager.GetString("FileFormat_Database", resourceCulture);
            }
        }

        public static string FileFormat_Image {
            get {
                return ResourceManager.GetString("FileFormat_Image", resourceCulture);
            }
        }

        public static string FileFormat_RecordTypes {
            get {
                return ResourceManager.GetString("FileFormat_RecordTypes", resourceCulture);
            }
        }

        public static string FileFormat_MapLayer {
            get {
                return ResourceManager.GetString("FileFormat_MapLayer", resourceCulture);
            }
        }

        public static string FileFormat_Attachments {
            get {
                return ResourceManager.GetString("FileFormat_Attachments", resourceCulture);
            }
        }

        public static string FilePicker_GalsanexTemplateFile {
            get {
                return ResourceManager.GetString("FilePicker_GalsanexTemplateFile", resourceCulture);
            }
        }

        public static string FilePicker_OfflineReferenceFile {
            get {
                return ResourceManager.GetString("FilePicker_OfflineReferenceFile", resourceCulture);
            }
        }

        public static string FilePicker_FileGeodatabase {
            get {
                return ResourceManager.GetString("FilePicker_FileGeodatabase", resourceCulture);
            }
        }

        public static string RefLayer_CollisionMessageFormat {
            get {
                return ResourceManager.GetString("RefLayer_CollisionMessageFormat", resourceCulture);
            }
        }

        public static string RefLayer_CollisionTitle {
            get {
                return ResourceManager.GetString("RefLayer_CollisionTitle", resourceCulture);
            }
        }

        public static string GeoPoint_AverageButton {
            get {
                return ResourceManager.GetString("GeoPoint_AverageButton", resourceCulture);
            }
        }

        public static string GeoPoint_AveragingProgressFormat {
            get {
                return ResourceManager.GetString("GeoPoint_AveragingProgressFormat", resourceCulture);
            }
        }

        public static string GeoPoint_FailedToSaveUpdatedPoint {
            get {
                return ResourceManager.GetString("GeoPoint_FailedToSaveUpdatedPoint", resourceCulture);
            }
        }

        public static string ProjectSetup_CoordinateSystemLabel {
            get {
                return ResourceManager.GetString("ProjectSetup_CoordinateSystemLabel", resourceCulture);
            }
        }

        public static string ProjectSetup_CoordinateSystemHeader {
            get {
                return ResourceManager.GetString("ProjectSetup_CoordinateSystemHeader", resourceCulture);
            }
        }

        public static string ProjectSetup_KeepInSyncWithMasterTemplate {
            get {
                return ResourceManager.GetString("ProjectSetup_KeepInSyncWithMasterTemplate", resourceCulture);
            }
        }

        public static string ProjectSetup_KeepInSyncDescription {
            get {
                return ResourceManager.GetString("ProjectSetup_KeepInSyncDescription", resourceCulture);
            }
        }

        public static string ProjectSetup_MasterTemplateIrreversible {
            get {
                return ResourceManager.GetString("ProjectSetup_MasterTemplateIrreversible", resourceCulture);
            }
        }

        public static string ProjectSetup_UpdateToMasterTemplate {
            get {
                return ResourceManager.GetString("ProjectSetup_UpdateToMasterTemplate", resourceCulture);
            }
        }

        public static string ProjectSetup_CreateAsMasterTemplate {
            get {
                return ResourceManager.GetString("ProjectSetup_CreateAsMasterTemplate", resourceCulture);
            }
        }

        public static string ReferenceRecord_Navigate {
            get {
                return ResourceManager.GetString("ReferenceRecord_Navigate", resourceCulture);
            }
        }

        public static string ColorPicker_Red {
            get {
                return ResourceManager.GetString("ColorPicker_Red", resourceCulture);
            }
        }

        public static string ColorPicker_Green {
            get {
                return ResourceManager.GetString("ColorPicker_Green", resourceCulture);
            }
        }

        public static string ColorPicker_Blue {
            get {
                return ResourceManager.GetString("ColorPicker_Blue", resourceCulture);
            }
        }

        public static string MasterTemplate_Badge {
            get {
                return ResourceManager.GetString("MasterTemplate_Badge", resourceCulture);
            }
        }

        public static string MasterTemplate_BadgeTooltip {
            get {
                return ResourceManager.GetString("MasterTemplate_BadgeTooltip", resourceCulture);
            }
        }

        public static string ImportPreview_ConfirmLocation {
            get {
                return ResourceManager.GetString("ImportPreview_ConfirmLocation", resourceCulture);
            }
        }

        public static string ImportPreview_LooksCorrect {
            get {
                return ResourceManager.GetString("ImportPreview_LooksCorrect", resourceCulture);
            }
        }

        public static string ImportPreview_ChooseDifferentSystemShort {
            get {
                return ResourceManager.GetString("ImportPreview_ChooseDifferentSystemShort", resourceCulture);
            }
        }

        public static string ImportPreview_ChooseDifferentCoordinateSystem {
            get {
                return ResourceManager.GetString("ImportPreview_ChooseDifferentCoordinateSystem", resourceCulture);
            }
        }

        public static string Measure_BearingSample {
            get {
                return ResourceManager.GetString("Measure_BearingSample", resourceCulture);
            }
        }

        public static string Measure_BearingSampleQuadrant {
            get {
                return ResourceManager.GetString("Measure_BearingSampleQuadrant", resourceCulture);
            }
        }

        public static string Measure_BearingSampleAzimuth {
            get {
                return ResourceManager.GetString("Measure_BearingSampleAzimuth", resourceCulture);
            }
        }

        public static string Measure_UnitsAndBearing {
            get {
                return ResourceManager.GetString("Measure_UnitsAndBearing", resourceCulture);
            }
        }

        public static string Measure_SnapToVertices {
            get {
                return ResourceManager.GetString("Measure_SnapToVertices", resourceCulture);
            }
        }

        public static string Measure_AboutThisTool {
            get {
                return ResourceManager.GetString("Measure_AboutThisTool", resourceCulture);
            }
        }

        public static string ReportWizard_FileGeodatabaseOptions {
            get {
                return ResourceManager.GetString("ReportWizard_FileGeodatabaseOptions", resourceCulture);
            }
        }

        public static string ReportWizard_ExportFileGeodatabase {
            get {
                return ResourceManager.GetString("ReportWizard_ExportFileGeodatabase", resourceCulture);
            }
        }

        public static string TemplateDesigner_ProjectOnlyEditsPrefix {
            get {
                return ResourceManager.GetString("TemplateDesigner_ProjectOnlyEditsPrefix", resourceCulture);
            }
        }

        public static string TemplateDesigner_SaveAsATemplateLink {
            get {
                return ResourceManager.GetString("TemplateDesigner_SaveAsATemplateLink", resourceCulture);
            }
        }

        public static string TemplateDesigner_ProjectOnlyEditsSuffix {
            get {
                return ResourceManager.GetString("TemplateDesigner_ProjectOnlyEditsSuffix", resourceCulture);
            }
        }

        public static string GcpUtmZone {
            get {
                return ResourceManager.GetString("GcpUtmZone", resourceCulture);
            }
        }

        public static string GcpCurrentGpsPosition {
            get {
                return ResourceManager.GetString("GcpCurrentGpsPosition", resourceCulture);
            }
        }

        public static string GcpSatellites {
            get {
                return ResourceManager.GetString("GcpSatellites", resourceCulture);
            }
        }

        public static string GcpSourceImage {
            get {
                return ResourceManager.GetString("GcpSourceImage", resourceCulture);
            }
        }

        public static string GcpClickFeatureOnImage {
            get {
                return ResourceManager.GetString("GcpClickFeatureOnImage", resourceCulture);
            }
        }

        public static string GcpFeatureExamples {
            get {
                return ResourceManager.GetString("GcpFeatureExamples", resourceCulture);
            }
        }

        public static string GcpImageShortcutsHint {
            get {
                return ResourceManager.GetString("GcpImageShortcutsHint", resourceCulture);
            }
        }

        public static string GcpGeoreferenceImageTitle {
            get {
                return ResourceManager.GetString("GcpGeoreferenceImageTitle", resourceCulture);
            }
        }

        public static string GcpAboutFitError {
            get {
                return ResourceManager.GetString("GcpAboutFitError", resourceCulture);
            }
        }

        public static string GcpSetMapPosition {
            get {
                return ResourceManager.GetString("GcpSetMapPosition", resourceCulture);
            }
        }

        public static string GcpRePickMapPosition {
            get {
                return ResourceManager.GetString("GcpRePickMapPosition", resourceCulture);
            }
        }

        public static string GcpMapPending {
            get {
                return ResourceManager.GetString("GcpMapPending", resourceCulture);
            }
        }

        public static string GcpFitErrorRmse {
            get {
                return ResourceManager.GetString("GcpFitErrorRmse", resourceCulture);
            }
        }

        public static string GcpFitHelpSubtitle {
            get {
                return ResourceManager.GetString("GcpFitHelpSubtitle", resourceCulture);
            }
        }

        public static string GcpHelpInShortDetail {
            get {
                return ResourceManager.GetString("GcpHelpInShortDetail", resourceCulture);
            }
        }

        public static string GcpHelpHowCalculated {
            get {
                return ResourceManager.GetString("GcpHelpHowCalculated", resourceCulture);
            }
        }

        public static string GcpHelpPixels {
            get {
                return ResourceManager.GetString("GcpHelpPixels", resourceCulture);
            }
        }

        public static string GcpHelpPixelsDetail {
            get {
                return ResourceManager.GetString("GcpHelpPixelsDetail", resourceCulture);
            }
        }

        public static string GcpHelpMeters {
            get {
                return ResourceManager.GetString("GcpHelpMeters", resourceCulture);
            }
        }

        public static string GcpHelpMetersDetail {
            get {
                return ResourceManager.GetString("GcpHelpMetersDetail", resourceCulture);
            }
        }

        public static string GcpHelpResidualTerm {
            get {
                return ResourceManager.GetString("GcpHelpResidualTerm", resourceCulture);
            }
        }

        public static string GcpHelpResidualDetail {
            get {
                return ResourceManager.GetString("GcpHelpResidualDetail", resourceCulture);
            }
        }

        public static string GcpHelpRmsTerm {
            get {
                return ResourceManager.GetString("GcpHelpRmsTerm", resourceCulture);
            }
        }

        public static string GcpHelpRmsDetail {
            get {
                return ResourceManager.GetString("GcpHelpRmsDetail", resourceCulture);
            }
        }
    }
}
