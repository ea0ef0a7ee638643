namespace Galsanex.Properties {
    public partial class StringResources {
        
        public static string GcpMethodSheetTitle {
            get {
                return ResourceManager.GetString("GcpMethodSheetTitle", resourceCulture);
            }
        }
        
        public static string GcpMethodSheetFootnote {
            get {
                return ResourceManager.GetString("GcpMethodSheetFootnote", resourceCulture);
            }
        }
        
        public static string GcpOverlay {
            get {
                return ResourceManager.GetString("GcpOverlay", resourceCulture);
            }
        }
        
        public static string GcpGeoPdfTitle {
            get {
                return ResourceManager.GetString("GcpGeoPdfTitle", resourceCulture);
            }
        }
        
        public static string GcpGeoPdfMessageFormat {
            get {
                return ResourceManager.GetString("GcpGeoPdfMessageFormat", resourceCulture);
            }
        }
        
        public static string GcpGeoPdfGeoreferenceManually {
            get {
                return ResourceManager.GetString("GcpGeoPdfGeoreferenceManually", resourceCulture);
            }
        }
        
        public static string GcpPdfMultiPageTitle {
            get {
                return ResourceManager.GetString("GcpPdfMultiPageTitle", resourceCulture);
            }
        }
        
        public static string GcpPdfMultiPageMessageFormat {
            get {
                return ResourceManager.GetString("GcpPdfMultiPageMessageFormat", resourceCulture);
            }
        }
        
        public static string GcpPdfRasterizing {
            get {
                return ResourceManager.GetString("GcpPdfRasterizing", resourceCulture);
            }
        }
        
        public static string GcpPdfRasterizeFailed {
            get {
                return ResourceManager.GetString("GcpPdfRasterizeFailed", resourceCulture);
            }
        }
        
        public static string GcpPdfNotSupportedOnDevice {
            get {
                return ResourceManager.GetString("GcpPdfNotSupportedOnDevice", resourceCulture);
            }
        }
        
        public static string GcpPlaceGpsPoint {
            get {
                return ResourceManager.GetString("GcpPlaceGpsPoint", resourceCulture);
            }
        }
        
        public static string GcpPlacePoint {
            get {
                return ResourceManager.GetString("GcpPlacePoint", resourceCulture);
            }
        }
        
        public static string GcpRecommended {
            get {
                return ResourceManager.GetString("GcpRecommended", resourceCulture);
            }
        }
        
        public static string GcpRecordPickerForGcpFormat {
            get {
                return ResourceManager.GetString("GcpRecordPickerForGcpFormat", resourceCulture);
            }
        }
        
        public static string GcpTapImageBannerDetail {
            get {
                return ResourceManager.GetString("GcpTapImageBannerDetail", resourceCulture);
            }
        }
        
        public static string GcpTapImageBannerTitle {
            get {
                return ResourceManager.GetString("GcpTapImageBannerTitle", resourceCulture);
            }
        }
        
        public static string GcpTapMapBanner {
            get {
                return ResourceManager.GetString("GcpTapMapBanner", resourceCulture);
            }
        }
        
        public static string GcpUseSelectedRecord {
            get {
                return ResourceManager.GetString("GcpUseSelectedRecord", resourceCulture);
            }
        }
        
        public static string GcpEditGeoreference {
            get {
                return ResourceManager.GetString("GcpEditGeoreference", resourceCulture);
            }
        }
        
        public static string GcpGeoreferenceAction {
            get {
                return ResourceManager.GetString("GcpGeoreferenceAction", resourceCulture);
            }
        }
        
        public static string GcpGeoreferencingFailed {
            get {
                return ResourceManager.GetString("GcpGeoreferencingFailed", resourceCulture);
            }
        }
        
        public static string GcpImageNotGeoreferencedMessageFormat {
            get {
                return ResourceManager.GetString("GcpImageNotGeoreferencedMessageFormat", resourceCulture);
            }
        }
        
        public static string GcpLatitudeLooksLikeLongitude {
            get {
                return ResourceManager.GetString("GcpLatitudeLooksLikeLongitude", resourceCulture);
            }
        }
        
        public static string GcpLatitudeOutOfRange {
            get {
                return ResourceManager.GetString("GcpLatitudeOutOfRange", resourceCulture);
            }
        }
        
        public static string GcpLongitudeOutOfRange {
            get {
                return ResourceManager.GetString("GcpLongitudeOutOfRange", resourceCulture);
            }
        }
        
        public static string GcpMethodPickOnMap {
            get {
                return ResourceManager.GetString("GcpMethodPickOnMap", resourceCulture);
            }
        }
        
        public static string GcpMethodEnterCoordinates {
            get {
                return ResourceManager.GetString("GcpMethodEnterCoordinates", resourceCulture);
            }
        }
        
        public static string GcpMethodUseGps {
            get {
                return ResourceManager.GetString("GcpMethodUseGps", resourceCulture);
            }
        }
        
        public static string GcpMethodPickRecord {
            get {
                return ResourceManager.GetString("GcpMethodPickRecord", resourceCulture);
            }
        }
        
        public static string GcpMethodChoose {
            get {
                return ResourceManager.GetString("GcpMethodChoose", resourceCulture);
            }
        }
        
        public static string GcpStepPickImage {
            get {
                return ResourceManager.GetString("GcpStepPickImage", resourceCulture);
            }
        }
        
        public static string GcpFooterChipFormat {
            get {
                return ResourceManager.GetString("GcpFooterChipFormat", resourceCulture);
            }
        }
        
        public static string GcpFooterChipReview {
            get {
                return ResourceManager.GetString("GcpFooterChipReview", resourceCulture);
            }
        }
        
        public static string GcpHintMinimum {
            get {
                return ResourceManager.GetString("GcpHintMinimum", resourceCulture);
            }
        }
        
        public static string GcpHintMethodRememberedFormat {
            get {
                return ResourceManager.GetString("GcpHintMethodRememberedFormat", resourceCulture);
            }
        }
        
        public static string GcpHintReview {
            get {
                return ResourceManager.GetString("GcpHintReview", resourceCulture);
            }
        }
        
        public static string GcpInProgressTitleFormat {
            get {
                return ResourceManager.GetString("GcpInProgressTitleFormat", resourceCulture);
            }
        }
        
        public static string GcpImageNotGeoreferencedTitle {
            get {
                return ResourceManager.GetString("GcpImageNotGeoreferencedTitle", resourceCulture);
            }
        }
        
        public static string GcpUnableToReadImage {
            get {
                return ResourceManager.GetString("GcpUnableToReadImage", resourceCulture);
            }
        }
        
        public static string GcpFinishNeedsPointsFormat {
            get {
                return ResourceManager.GetString("GcpFinishNeedsPointsFormat", resourceCulture);
            }
        }
        
        public static string GcpGpsNoFix {
            get {
                return ResourceManager.GetString("GcpGpsNoFix", resourceCulture);
            }
        }
        
        public static string GcpImportGeoreferenced {
            get {
                return ResourceManager.GetString("GcpImportGeoreferenced", resourceCulture);
            }
        }
        
        public static string GcpRmseFormat {
            get {
                return ResourceManager.GetString("GcpRmseFormat", resourceCulture);
            }
        }
        
        public static string GeneralSettings {
            get {
                return ResourceManager.GetString("GeneralSettings", resourceCulture);
            }
        }
        
        public static string GenerateReport_SQLite {
            get {
                return ResourceManager.GetString("GenerateReport_SQLite", resourceCulture);
            }
        }
        
        public static string Geoid_OutOfRangeFormat {
            get {
                return ResourceManager.GetString("Geoid_OutOfRangeFormat", resourceCulture);
            }
        }
        
        public static string Geoid_SelectDifferentModel {
            get {
                return ResourceManager.GetString("Geoid_SelectDifferentModel", resourceCulture);
            }
        }
        
        public static string GeoImage_FailedToFindGeoMetadataMessage {
            get {
                return ResourceManager.GetString("GeoImage_FailedToFindGeoMetadataMessage", resourceCulture);
            }
        }
        
        public static string GeoImage_UnsupportedCoordinateSystemMessage {
            get {
                return ResourceManager.GetString("GeoImage_UnsupportedCoordinateSystemMessage", resourceCulture);
            }
        }
        
        public static string GeoImage_UnsupportedCoordinateSystemWgs84Message {
            get {
                return ResourceManager.GetString("GeoImage_UnsupportedCoordinateSystemWgs84Message", resourceCulture);
            }
        }
        
        public static string GeoLine_ClearAction {
            get {
                return ResourceManager.GetString("GeoLine_ClearAction", resourceCulture);
            }
        }
        
        public static string GeoLine_ClearConfirm {
            get {
                return ResourceManager.GetString("GeoLine_ClearConfirm", resourceCulture);
            }
        }
        
        public static string GeoLine_ClearTitle {
            get {
                return ResourceManager.GetString("GeoLine_ClearTitle", resourceCulture);
            }
        }
        
        public static string GeoLocatorConnectionLostMessageFormat {
            get {
                return ResourceManager.GetString("GeoLocatorConnectionLostMessageFormat", resourceCulture);
            }
        }
        
        public static string GeoPackageIncludeAttachmentsDescription {
            get {
                return ResourceManager.GetString("GeoPackageIncludeAttachmentsDescription", resourceCulture);
            }
        }
        
        public static string GeoPackageIncludeMetadataDescription {
            get {
                return ResourceManager.GetString("GeoPackageIncludeMetadataDescription", resourceCulture);
            }
        }
        
        public static string GeoPoint_NoPositionAvailable {
            get {
                return ResourceManager.GetString("GeoPoint_NoPositionAvailable", resourceCulture);
            }
        }
        
        public static string GeoPoint_OverwriteConfirm {
            get {
                return ResourceManager.GetString("GeoPoint_OverwriteConfirm", resourceCulture);
            }
        }
        
        public static string GeoPoint_OverwriteTitle {
            get {
                return ResourceManager.GetString("GeoPoint_OverwriteTitle", resourceCulture);
            }
        }
        
        public static string GeoPolygon_ClearAction {
            get {
                return ResourceManager.GetString("GeoPolygon_ClearAction", resourceCulture);
            }
        }
        
        public static string GeoPolygon_ClearConfirm {
            get {
                return ResourceManager.GetString("GeoPolygon_ClearConfirm", resourceCulture);
            }
        }
        
        public static string GeoPolygon_ClearTitle {
            get {
                return ResourceManager.GetString("GeoPolygon_ClearTitle", resourceCulture);
            }
        }
        
        public static string GeoSpatial_FailedToMoveGeometry {
            get {
                return ResourceManager.GetString("GeoSpatial_FailedToMoveGeometry", resourceCulture);
            }
        }
        
        public static string Gnss_BluetoothConnectionFailed {
            get {
                return ResourceManager.GetString("Gnss_BluetoothConnectionFailed", resourceCulture);
            }
        }
        
        public static string Gnss_Cancelling {
            get {
                return ResourceManager.GetString("Gnss_Cancelling", resourceCulture);
            }
        }
        
        public static string Gnss_ConnectionHelp {
            get {
                return ResourceManager.GetString("Gnss_ConnectionHelp", resourceCulture);
            }
        }
        
        public static string Gnss_ConnectionLostFormat {
            get {
                return ResourceManager.GetString("Gnss_ConnectionLostFormat", resourceCulture);
            }
        }
        
        public static string Gnss_ExternalDeviceHelp {
            get {
                return ResourceManager.GetString("Gnss_ExternalDeviceHelp", resourceCulture);
            }
        }
        
        public static string Gnss_FailedToEnableDevice {
            get {
                return ResourceManager.GetString("Gnss_FailedToEnableDevice", resourceCulture);
            }
        }
        
        public static string Gnss_PermissionDeniedFormat {
            get {
                return ResourceManager.GetString("Gnss_PermissionDeniedFormat", resourceCulture);
            }
        }
        
        public static string GNSS_Timestamp {
            get {
                return ResourceManager.GetString("GNSS Timestamp", resourceCulture);
            }
        }
        
        public static string GnssConfig_ActivateRtkTrial {
            get {
                return ResourceManager.GetString("GnssConfig_ActivateRtkTrial", resourceCulture);
            }
        }
        
        public static string GnssConfig_AlreadyConnectingRtk {
            get {
                return ResourceManager.GetString("GnssConfig_AlreadyConnectingRtk", resourceCulture);
            }
        }
        
        public static string GnssConfig_ChangeLocationSource {
            get {
                return ResourceManager.GetString("GnssConfig_ChangeLocationSource", resourceCulture);
            }
        }
        
        public static string GnssConfig_DetectionFailed {
            get {
                return ResourceManager.GetString("GnssConfig_DetectionFailed", resourceCulture);
            }
        }
        
        public static string GnssConfig_DeviceDoesNotSupportRtk {
            get {
                return ResourceManager.GetString("GnssConfig_DeviceDoesNotSupportRtk", resourceCulture);
            }
        }
        
        public static string GnssConfig_Disconnect {
            get {
                return ResourceManager.GetString("GnssConfig_Disconnect", resourceCulture);
            }
        }
        
        public static string GnssConfig_DisconnectFromProvider {
            get {
                return ResourceManager.GetString("GnssConfig_DisconnectFromProvider", resourceCulture);
            }
        }
        
        public static string GnssConfig_Dismiss {
            get {
                return ResourceManager.GetString("GnssConfig_Dismiss", resourceCulture);
            }
        }
        
        public static string GnssConfig_FailedToActivateTrial {
            get {
                return ResourceManager.GetString("GnssConfig_FailedToActivateTrial", resourceCulture);
            }
        }
        
        public static string GnssConfig_FailedToAuthorizeRtk {
            get {
                return ResourceManager.GetString("GnssConfig_FailedToAuthorizeRtk", resourceCulture);
            }
        }
        
        public static string GnssConfig_FailedToGetRtkCredentials {
            get {
                return ResourceManager.GetString("GnssConfig_FailedToGetRtkCredentials", resourceCulture);
            }
        }
        
        public static string GnssConfig_FailedToReserveLicense {
            get {
                return ResourceManager.GetString("GnssConfig_FailedToReserveLicense", resourceCulture);
            }
        }
        
        public static string GnssConfig_GpsDataTimeout {
            get {
                return ResourceManager.GetString("GnssConfig_GpsDataTimeout", resourceCulture);
            }
        }
        
        public static string GnssConfig_GpsFixRequired {
            get {
                return ResourceManager.GetString("GnssConfig_GpsFixRequired", resourceCulture);
            }
        }
        
        public static string GnssConfig_JuniperRtkSubscriptionExpired {
            get {
                return ResourceManager.GetString("GnssConfig_JuniperRtkSubscriptionExpired", resourceCulture);
            }
        }
        
        public static string GnssConfig_NoRtkLicensesMessage {
            get {
                return ResourceManager.GetString("GnssConfig_NoRtkLicensesMessage", resourceCulture);
            }
        }
        
        public static string GnssConfig_NoTrialLicenseAvailable {
            get {
                return ResourceManager.GetString("GnssConfig_NoTrialLicenseAvailable", resourceCulture);
            }
        }
        
        public static string GnssConfig_NoTrialLicenseTitle {
            get {
                return ResourceManager.GetString("GnssConfig_NoTrialLicenseTitle", resourceCulture);
            }
        }
        
        public static string GnssConfig_PairingSuccessful {
            get {
                return ResourceManager.GetString("GnssConfig_PairingSuccessful", resourceCulture);
            }
        }
        
        public static string GnssConfig_RtkAlreadyInUse {
            get {
                return ResourceManager.GetString("GnssConfig_RtkAlreadyInUse", resourceCulture);
            }
        }
        
        public static string GnssConfig_RtkLicenseRequired {
            get {
                return ResourceManager.GetString("GnssConfig_RtkLicenseRequired", resourceCulture);
            }
        }
        
        public static string GnssConfig_RtkProviderMustBeSelected {
            get {
                return ResourceManager.GetString("GnssConfig_RtkProviderMustBeSelected", resourceCulture);
            }
        }
        
        public static string GnssConfig_RtkServiceUnavailable {
            get {
                return ResourceManager.GetString("GnssConfig_RtkServiceUnavailable", resourceCulture);
            }
        }
        
        public static string GnssConfig_RtkSubscriptionExpired {
            get {
                return ResourceManager.GetString("GnssConfig_RtkSubscriptionExpired", resourceCulture);
            }
        }
        
        public static string GnssConfig_RtkSubscriptionExpiring {
            get {
                return ResourceManager.GetString("GnssConfig_RtkSubscriptionExpiring", resourceCulture);
            }
        }
        
        public static string GnssConfig_SignInRequired {
            get {
                return ResourceManager.GetString("GnssConfig_SignInRequired", resourceCulture);
            }
        }
        
        public static string GnssConfig_SignInToUseFeature {
            get {
                return ResourceManager.GetString("GnssConfig_SignInToUseFeature", resourceCulture);
            }
        }
        
        public static string GnssConfig_StartingJuniperRtk {
            get {
                return ResourceManager.GetString("GnssConfig_StartingJuniperRtk", resourceCulture);
            }
        }
        
        public static string GnssConfig_UnableToAcquireRtkLicense {
            get {
                return ResourceManager.GetString("GnssConfig_UnableToAcquireRtkLicense", resourceCulture);
            }
        }
        
        public static string GnssConfig_UnableToGetRtkCredentials {
            get {
                return ResourceManager.GetString("GnssConfig_UnableToGetRtkCredentials", resourceCulture);
            }
        }
        
        public static string GNSSConfiguration {
            get {
                return ResourceManager.GetString("GNSSConfiguration", resourceCulture);
            }
        }
        
        public static string GpsConfig_AccuracyElevationLabel {
            get {
                return ResourceManager.GetString("GpsConfig_AccuracyElevationLabel", resourceCulture);
            }
        }
        
        public static string GpsConfig_CurrentCoordinateLabel {
            get {
                return ResourceManager.GetString("GpsConfig_CurrentCoordinateLabel", resourceCulture);
            }
        }
        
        public static string GpsConfig_ElevationLabel {
            get {
                return ResourceManager.GetString("GpsConfig_ElevationLabel", resourceCulture);
            }
        }
        
        public static string GpsConfig_ElevationVerticalAccuracyLabel {
            get {
                return ResourceManager.GetString("GpsConfig_ElevationVerticalAccuracyLabel", resourceCulture);
            }
        }
        
        public static string GpsConfig_HorizontalAccuracyLabel {
            get {
                return ResourceManager.GetString("GpsConfig_HorizontalAccuracyLabel", resourceCulture);
            }
        }
        
        public static string GpsConfig_LocationStatusTextDescription {
            get {
                return ResourceManager.GetString("GpsConfig_LocationStatusTextDescription", resourceCulture);
            }
        }
        
        public static string GpsConfig_LocationStatusTextTitle {
            get {
                return ResourceManager.GetString("GpsConfig_LocationStatusTextTitle", resourceCulture);
            }
        }
        
        public static string Help {
            get {
                return ResourceManager.GetString("Help", resourceCulture);
            }
        }
        
        public static string Hidden {
            get {
                return ResourceManager.GetString("Hidden", resourceCulture);
            }
        }
        
        public static string History {
            get {
                return ResourceManager.GetString("History", resourceCulture);
            }
        }
        
        public static string HomeScreen_ConfirmDeleteMultiple {
            get {
                return ResourceManager.GetString("HomeScreen_ConfirmDeleteMultiple", resourceCulture);
            }
        }
        
        public static string HomeScreen_DeleteFailed {
            get {
                return ResourceManager.GetString("HomeScreen_DeleteFailed", resourceCulture);
            }
        }
        
        public static string HomeScreen_DirectoryNotAccessible {
            get {
                return ResourceManager.GetString("HomeScreen_DirectoryNotAccessible", resourceCulture);
            }
        }
        
        public static string HomeScreen_FailedToDeleteProjects {
            get {
                return ResourceManager.GetString("HomeScreen_FailedToDeleteProjects", resourceCulture);
            }
        }
        
        public static string HomeScreen_FailedToOpenProject {
            get {
                return ResourceManager.GetString("HomeScreen_FailedToOpenProject", resourceCulture);
            }
        }
        
        public static string HomeScreen_LaunchFailed {
            get {
                return ResourceManager.GetString("HomeScreen_LaunchFailed", resourceCulture);
            }
        }
        
        public static string HomeScreen_ProjectDirectoryNotFound {
            get {
                return ResourceManager.GetString("HomeScreen_ProjectDirectoryNotFound", resourceCulture);
            }
        }
        
        public static string Icon {
            get {
                return ResourceManager.GetString("Icon", resourceCulture);
            }
        }
        
        public static string Ignore {
            get {
                return ResourceManager.GetString("Ignore", resourceCulture);
            }
        }
        
        public static string Import {
            get {
                return ResourceManager.GetString("Import", resourceCulture);
            }
        }
        
        public static string Import_AbortContinuePrompt {
            get {
                return ResourceManager.GetString("Import_AbortContinuePrompt", resourceCulture);
            }
        }
        
        public static string Import_AbortImport {
            get {
                return ResourceManager.GetString("Import_AbortImport", resourceCulture);
            }
        }
        
        public static string Import_AdminRequired {
            get {
                return ResourceManager.GetString("Import_AdminRequired", resourceCulture);
            }
        }
        
        public static string Import_AssumeWGS84 {
            get {
                return ResourceManager.GetString("Import_AssumeWGS84", resourceCulture);
            }
        }
        
        public static string Import_Canceled {
            get {
                return ResourceManager.GetString("Import_Canceled", resourceCulture);
            }
        }
        
        public static string Import_CancellingImport {
            get {
                return ResourceManager.GetString("Import_CancellingImport", resourceCulture);
            }
        }
        
        public static string Import_CannotImportData {
            get {
                return ResourceManager.GetString("Import_CannotImportData", resourceCulture);
            }
        }
        
        public static string Import_CannotImportField {
            get {
                return ResourceManager.GetString("Import_CannotImportField", resourceCulture);
            }
        }
        
        public static string Import_ContinueImport {
            get {
                return ResourceManager.GetString("Import_ContinueImport", resourceCulture);
            }
        }
        
        public static string Import_ContinueImportColumns {
            get {
                return ResourceManager.GetString("Import_ContinueImportColumns", resourceCulture);
            }
        }
        
        public static string Import_ContinueWithoutLocation {
            get {
                return ResourceManager.GetString("Import_ContinueWithoutLocation", resourceCulture);
            }
        }
        
        public static string Import_CoordinateSystemDetected {
            get {
                return ResourceManager.GetString("Import_CoordinateSystemDetected", resourceCulture);
            }
        }
        
        public static string Import_CRSProceedPrompt {
            get {
                return ResourceManager.GetString("Import_CRSProceedPrompt", resourceCulture);
            }
        }
        
        public static string Import_CsvReadErrorFormat {
            get {
                return ResourceManager.GetString("Import_CsvReadErrorFormat", resourceCulture);
            }
        }
        
        public static string Import_Customize {
            get {
                return ResourceManager.GetString("Import_Customize", resourceCulture);
            }
        }
        
        public static string Import_DataWarning {
            get {
                return ResourceManager.GetString("Import_DataWarning", resourceCulture);
            }
        }
        
        public static string Import_DataWillBeImported {
            get {
                return ResourceManager.GetString("Import_DataWillBeImported", resourceCulture);
            }
        }
        
        public static string Import_EnsureFileNotInUse {
            get {
                return ResourceManager.GetString("Import_EnsureFileNotInUse", resourceCulture);
            }
        }
        
        public static string Import_FailedToChangeState {
            get {
                return ResourceManager.GetString("Import_FailedToChangeState", resourceCulture);
            }
        }
        
        public static string Import_FailedToImportMessage {
            get {
                return ResourceManager.GetString("Import_FailedToImportMessage", resourceCulture);
            }
        }
        
        public static string Import_FileDoesNotExist {
            get {
                return ResourceManager.GetString("Import_FileDoesNotExist", resourceCulture);
            }
        }
        
        public static string Import_FileNotSupported {
            get {
                return ResourceManager.GetString("Import_FileNotSupported", resourceCulture);
            }
        }
        
        public static string Import_IgnoreAllErrors {
            get {
                return ResourceManager.GetString("Import_IgnoreAllErrors", resourceCulture);
            }
        }
        
        public static string Import_IgnoreAndContinue {
            get {
                return ResourceManager.GetString("Import_IgnoreAndContinue", resourceCulture);
            }
        }
        
        public static string Import_ImportAnyway {
            get {
                return ResourceManager.GetString("Import_ImportAnyway", resourceCulture);
            }
        }
        
        public static string Import_ImportError {
            get {
                return ResourceManager.GetString("Import_ImportError", resourceCulture);
            }
        }
        
        public static string Import_ImportingOfflineLayer {
            get {
                return ResourceManager.GetString("Import_ImportingOfflineLayer", resourceCulture);
            }
        }
        
        public static string Import_ImportWarning {
            get {
                return ResourceManager.GetString("Import_ImportWarning", resourceCulture);
            }
        }
        
        public static string Import_NoImportableRecordTypes {
            get {
                return ResourceManager.GetString("Import_NoImportableRecordTypes", resourceCulture);
            }
        }
        
        public static string Import_NoSourcesConfigured {
            get {
                return ResourceManager.GetString("Import_NoSourcesConfigured", resourceCulture);
            }
        }
        
        public static string Import_NoWriteTemplateAccess {
            get {
                return ResourceManager.GetString("Import_NoWriteTemplateAccess", resourceCulture);
            }
        }
        
        public static string Import_OpenProjectRequired {
            get {
                return ResourceManager.GetString("Import_OpenProjectRequired", resourceCulture);
            }
        }
        
        public static string Import_ProjectAlreadyExists {
            get {
                return ResourceManager.GetString("Import_ProjectAlreadyExists", resourceCulture);
            }
        }
        
        public static string Import_ProjectCrsFallback {
            get {
                return ResourceManager.GetString("Import_ProjectCrsFallback", resourceCulture);
            }
        }
        
        public static string Import_RecordTypesNotDetermined {
            get {
                return ResourceManager.GetString("Import_RecordTypesNotDetermined", resourceCulture);
            }
        }
        
        public static string Import_SelectCoordinateSystem {
            get {
                return ResourceManager.GetString("Import_SelectCoordinateSystem", resourceCulture);
            }
        }
        
        public static string Import_SelectFileToImport {
            get {
                return ResourceManager.GetString("Import_SelectFileToImport", resourceCulture);
            }
        }
        
        public static string Import_ShapeFileNoCRS {
            get {
                return ResourceManager.GetString("Import_ShapeFileNoCRS", resourceCulture);
            }
        }
        
        public static string Import_SkipImport {
            get {
                return ResourceManager.GetString("Import_SkipImport", resourceCulture);
            }
        }
        
        public static string Import_SomethingWentWrong {
            get {
                return ResourceManager.GetString("Import_SomethingWentWrong", resourceCulture);
            }
        }
        
        public static string Import_SourceCoordinateSystem {
            get {
                return ResourceManager.GetString("Import_SourceCoordinateSystem", resourceCulture);
            }
        }
        
        public static string Import_SourceCoordinateSystemDescription {
            get {
                return ResourceManager.GetString("Import_SourceCoordinateSystemDescription", resourceCulture);
            }
        }
        
        public static string Import_SourcesNotConfigured {
            get {
                return ResourceManager.GetString("Import_SourcesNotConfigured", resourceCulture);
            }
        }
        
        public static string Import_SpecifyCRS {
            get {
                return ResourceManager.GetString("Import_SpecifyCRS", resourceCulture);
            }
        }
        
        public static string Import_TemplateAlreadyExists {
            get {
                return ResourceManager.GetString("Import_TemplateAlreadyExists", resourceCulture);
            }
        }
        
        public static string Import_UnspecifiedCoordinateSystem {
            get {
                return ResourceManager.GetString("Import_UnspecifiedCoordinateSystem", resourceCulture);
            }
        }
        
        public static string Import_Unsuccessful {
            get {
                return ResourceManager.GetString("Import_Unsuccessful", resourceCulture);
            }
        }
        
        public static string Import_UnsupportedCRS {
            get {
                return ResourceManager.GetString("Import_UnsupportedCRS", resourceCulture);
            }
        }
        
        public static string Import_UnsupportedFormat {
            get {
                return ResourceManager.GetString("Import_UnsupportedFormat", resourceCulture);
            }
        }
        
        public static string Import_UseCurrent {
            get {
                return ResourceManager.GetString("Import_UseCurrent", resourceCulture);
            }
        }
        
        public static string ImportableFiles {
            get {
                return ResourceManager.GetString("ImportableFiles", resourceCulture);
            }
        }
        
        public static string ImportCancelConfirmationMessage {
            get {
                return ResourceManager.GetString("ImportCancelConfirmationMessage", resourceCulture);
            }
        }
        
        public static string ImportedAndReadyToUseFormatMessage {
            get {
                return ResourceManager.GetString("ImportedAndReadyToUseFormatMessage", resourceCulture);
            }
        }
        
        public static string ImportFileNotSupported {
            get {
                return ResourceManager.GetString("ImportFileNotSupported", resourceCulture);
            }
        }
        
        public static string ImportMultipleFieldMappingHelpText {
            get {
                return ResourceManager.GetString("ImportMultipleFieldMappingHelpText", resourceCulture);
            }
        }
        
        public static string ImportPointFieldMappingHelpText {
            get {
                return ResourceManager.GetString("ImportPointFieldMappingHelpText", resourceCulture);
            }
        }
        
        public static string ImportProjectFromFile {
            get {
                return ResourceManager.GetString("ImportProjectFromFile", resourceCulture);
            }
        }
        
        public static string ImportSingleFieldMappingHelpText {
            get {
                return ResourceManager.GetString("ImportSingleFieldMappingHelpText", resourceCulture);
            }
        }
        
        public static string IncludeAttachments {
            get {
                return ResourceManager.GetString("IncludeAttachments", resourceCulture);
            }
        }
        
        public static string IncludeGalsanexMetadata {
            get {
                return ResourceManager.GetString("IncludeGalsanexMetadata", resourceCulture);
            }
        }
        
        public static string IncompatibleCrsWarning {
            get {
                return ResourceManager.GetString("IncompatibleCrsWarning", resourceCulture);
            }
        }
        
        public static string InviteUsers_CancelInvitationMessage {
            get {
                return ResourceManager.GetString("InviteUsers_CancelInvitationMessage", resourceCulture);
            }
        }
        
        public static string InviteUsers_CancelInvitationTitle {
            get {
                return ResourceManager.GetString("InviteUsers_CancelInvitationTitle", resourceCulture);
            }
        }
        
        public static string InviteUsers_CreatorAddedByDefault {
            get {
                return ResourceManager.GetString("InviteUsers_CreatorAddedByDefault", resourceCulture);
            }
        }
        
        public static string InviteUsers_ExternalUser {
            get {
                return ResourceManager.GetString("InviteUsers_ExternalUser", resourceCulture);
            }
        }
        
        public static string InviteUsers_FailedToAddUser {
            get {
                return ResourceManager.GetString("InviteUsers_FailedToAddUser", resourceCulture);
            }
        }
        
        public static string InviteUsers_FailedToFindOrganizationUsers {
            get {
                return ResourceManager.GetString("InviteUsers_FailedToFindOrganizationUsers", resourceCulture);
            }
        }
        
        public static string InviteUsers_FailedToLoadOrganizationUsers {
            get {
                return ResourceManager.GetString("InviteUsers_FailedToLoadOrganizationUsers", resourceCulture);
            }
        }
        
        public static string InviteUsers_FailedToValidateUserAccount {
            get {
                return ResourceManager.GetString("InviteUsers_FailedToValidateUserAccount", resourceCulture);
            }
        }
        
        public static string InviteUsers_IncorrectEmailFormat {
            get {
                return ResourceManager.GetString("InviteUsers_IncorrectEmailFormat", resourceCulture);
            }
        }
        
        public static string InviteUsers_InviteErrorTitle {
            get {
                return ResourceManager.GetString("InviteUsers_InviteErrorTitle", resourceCulture);
            }
        }
        
        public static string InviteUsers_LoadingUsers {
            get {
                return ResourceManager.GetString("InviteUsers_LoadingUsers", resourceCulture);
            }
        }
        
        public static string InviteUsers_UserHasNoAccount {
            get {
                return ResourceManager.GetString("InviteUsers_UserHasNoAccount", resourceCulture);
            }
        }
        
        public static string InviteUsers_ValidatingUserAccount {
            get {
                return ResourceManager.GetString("InviteUsers_ValidatingUserAccount", resourceCulture);
            }
        }
        
        public static string KeepBoth {
            get {
                return ResourceManager.GetString("KeepBoth", resourceCulture);
            }
        }
        
        public static string KmlCompatibilityDescription {
            get {
                return ResourceManager.GetString("KmlCompatibilityDescription", resourceCulture);
            }
        }
        
        public static string Label {
            get {
                return ResourceManager.GetString("Label", resourceCulture);
            }
        }
        
        public static string Latitude {
            get {
                return ResourceManager.GetString("Latitude", resourceCulture);
            }
        }
    }
}
