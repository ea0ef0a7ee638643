namespace Galsanex.Properties {
    public partial class StringResources {
        
        public static string LatitudeValidRangeErrorMessage {
            get {
                return ResourceManager.GetString("LatitudeValidRangeErrorMessage", resourceCulture);
            }
        }
        
        public static string LatitudeValueParseErrorMessage {
            get {
                return ResourceManager.GetString("LatitudeValueParseErrorMessage", resourceCulture);
            }
        }
        
        public static string License_ContactSupportDetails {
            get {
                return ResourceManager.GetString("License_ContactSupportDetails", resourceCulture);
            }
        }
        
        public static string License_FeatureNotAvailableWithoutLicense {
            get {
                return ResourceManager.GetString("License_FeatureNotAvailableWithoutLicense", resourceCulture);
            }
        }
        
        public static string License_FeatureNotSupportedByLicense {
            get {
                return ResourceManager.GetString("License_FeatureNotSupportedByLicense", resourceCulture);
            }
        }
        
        public static string License_NotFound {
            get {
                return ResourceManager.GetString("License_NotFound", resourceCulture);
            }
        }
        
        public static string License_SignInRequired {
            get {
                return ResourceManager.GetString("License_SignInRequired", resourceCulture);
            }
        }
        
        public static string LicenseAssignment_ActivatingLicense {
            get {
                return ResourceManager.GetString("LicenseAssignment_ActivatingLicense", resourceCulture);
            }
        }
        
        public static string LicenseAssignment_DeactivatingLicense {
            get {
                return ResourceManager.GetString("LicenseAssignment_DeactivatingLicense", resourceCulture);
            }
        }
        
        public static string LicenseAssignment_FailedToDeactivateLicense {
            get {
                return ResourceManager.GetString("LicenseAssignment_FailedToDeactivateLicense", resourceCulture);
            }
        }
        
        public static string Link_CannotDeleteRelated {
            get {
                return ResourceManager.GetString("Link_CannotDeleteRelated", resourceCulture);
            }
        }
        
        public static string Link_DeleteConfirmFormat {
            get {
                return ResourceManager.GetString("Link_DeleteConfirmFormat", resourceCulture);
            }
        }
        
        public static string Link_DeleteDisplayValueFormat {
            get {
                return ResourceManager.GetString("Link_DeleteDisplayValueFormat", resourceCulture);
            }
        }
        
        public static string Link_DeleteLinkConfirmFormat {
            get {
                return ResourceManager.GetString("Link_DeleteLinkConfirmFormat", resourceCulture);
            }
        }
        
        public static string Link_DeleteNameFormat {
            get {
                return ResourceManager.GetString("Link_DeleteNameFormat", resourceCulture);
            }
        }
        
        public static string Link_DeleteTitleFormat {
            get {
                return ResourceManager.GetString("Link_DeleteTitleFormat", resourceCulture);
            }
        }
        
        public static string Link_FailedToLoadRecordType {
            get {
                return ResourceManager.GetString("Link_FailedToLoadRecordType", resourceCulture);
            }
        }
        
        public static string Link_FailedToLoadRecordTypeTitle {
            get {
                return ResourceManager.GetString("Link_FailedToLoadRecordTypeTitle", resourceCulture);
            }
        }
        
        public static string Link_NoMatchFormat {
            get {
                return ResourceManager.GetString("Link_NoMatchFormat", resourceCulture);
            }
        }
        
        public static string Link_NoMatchTitle {
            get {
                return ResourceManager.GetString("Link_NoMatchTitle", resourceCulture);
            }
        }
        
        public static string Link_RemoveLink {
            get {
                return ResourceManager.GetString("Link_RemoveLink", resourceCulture);
            }
        }
        
        public static string LinkEditor_FailedToCompleteParentFormat {
            get {
                return ResourceManager.GetString("LinkEditor_FailedToCompleteParentFormat", resourceCulture);
            }
        }
        
        public static string List {
            get {
                return ResourceManager.GetString("List", resourceCulture);
            }
        }
        
        public static string LocalTimestamp {
            get {
                return ResourceManager.GetString("LocalTimestamp", resourceCulture);
            }
        }
        
        public static string LocationAccuracyDescription {
            get {
                return ResourceManager.GetString("LocationAccuracyDescription", resourceCulture);
            }
        }
        
        public static string LocationAccuracyDisabledBelowMinimumFormat {
            get {
                return ResourceManager.GetString("LocationAccuracyDisabledBelowMinimumFormat", resourceCulture);
            }
        }
        
        public static string LocationPermission {
            get {
                return ResourceManager.GetString("LocationPermission", resourceCulture);
            }
        }
        
        public static string LocationsAreNotBeingCorrectedFormat {
            get {
                return ResourceManager.GetString("LocationsAreNotBeingCorrectedFormat", resourceCulture);
            }
        }
        
        public static string LocationServicesForegroundNotificationContent {
            get {
                return ResourceManager.GetString("LocationServicesForegroundNotificationContent", resourceCulture);
            }
        }
        
        public static string LocationServicesPermissionRationaleMessage {
            get {
                return ResourceManager.GetString("LocationServicesPermissionRationaleMessage", resourceCulture);
            }
        }
        
        public static string LocationServicesSettings {
            get {
                return ResourceManager.GetString("LocationServicesSettings", resourceCulture);
            }
        }
        
        public static string LocationSettings {
            get {
                return ResourceManager.GetString("LocationSettings", resourceCulture);
            }
        }
        
        public static string LocationSource {
            get {
                return ResourceManager.GetString("LocationSource", resourceCulture);
            }
        }
        
        public static string LocationSourceGeneralSettingsDescription {
            get {
                return ResourceManager.GetString("LocationSourceGeneralSettingsDescription", resourceCulture);
            }
        }
        
        public static string Longitude {
            get {
                return ResourceManager.GetString("Longitude", resourceCulture);
            }
        }
        
        public static string LongitudeValidRangeErrorMessage {
            get {
                return ResourceManager.GetString("LongitudeValidRangeErrorMessage", resourceCulture);
            }
        }
        
        public static string LongitudeValueParseErrorMessage {
            get {
                return ResourceManager.GetString("LongitudeValueParseErrorMessage", resourceCulture);
            }
        }
        
        public static string LooseShapefileMessage {
            get {
                return ResourceManager.GetString("LooseShapefileMessage", resourceCulture);
            }
        }
        
        public static string MainMenu_NavigateBackToRoot {
            get {
                return ResourceManager.GetString("MainMenu_NavigateBackToRoot", resourceCulture);
            }
        }
        
        public static string MainMenu_NotImplemented {
            get {
                return ResourceManager.GetString("MainMenu_NotImplemented", resourceCulture);
            }
        }
        
        public static string MainMenu_QuickActionNotAvailableFormat {
            get {
                return ResourceManager.GetString("MainMenu_QuickActionNotAvailableFormat", resourceCulture);
            }
        }
        
        public static string MainMenu_ReturnToScreenFormat {
            get {
                return ResourceManager.GetString("MainMenu_ReturnToScreenFormat", resourceCulture);
            }
        }
        
        public static string MainMenu_ScreenNotAvailableFormat {
            get {
                return ResourceManager.GetString("MainMenu_ScreenNotAvailableFormat", resourceCulture);
            }
        }
        
        public static string ManageGeoids_ConnectToInternetNotification {
            get {
                return ResourceManager.GetString("ManageGeoids_ConnectToInternetNotification", resourceCulture);
            }
        }
        
        public static string ManageGeoids_ConnectToLocationSourceWarning {
            get {
                return ResourceManager.GetString("ManageGeoids_ConnectToLocationSourceWarning", resourceCulture);
            }
        }
        
        public static string ManageGeoids_CouldNotDetermineLocationWarning {
            get {
                return ResourceManager.GetString("ManageGeoids_CouldNotDetermineLocationWarning", resourceCulture);
            }
        }
        
        public static string ManageGeoids_DeleteConfirmation {
            get {
                return ResourceManager.GetString("ManageGeoids_DeleteConfirmation", resourceCulture);
            }
        }
        
        public static string ManageGeoids_DeleteGeoidTitle {
            get {
                return ResourceManager.GetString("ManageGeoids_DeleteGeoidTitle", resourceCulture);
            }
        }
        
        public static string ManageGeoids_DownloadButton {
            get {
                return ResourceManager.GetString("ManageGeoids_DownloadButton", resourceCulture);
            }
        }
        
        public static string ManageGeoids_DownloadConfirmation {
            get {
                return ResourceManager.GetString("ManageGeoids_DownloadConfirmation", resourceCulture);
            }
        }
        
        public static string ManageGeoids_DownloadFailedError {
            get {
                return ResourceManager.GetString("ManageGeoids_DownloadFailedError", resourceCulture);
            }
        }
        
        public static string ManageGeoids_DownloadGeoidTitle {
            get {
                return ResourceManager.GetString("ManageGeoids_DownloadGeoidTitle", resourceCulture);
            }
        }
        
        public static string ManageGeoids_DownloadingGeoidProgress {
            get {
                return ResourceManager.GetString("ManageGeoids_DownloadingGeoidProgress", resourceCulture);
            }
        }
        
        public static string ManageGeoids_ExtractingGeoidProgress {
            get {
                return ResourceManager.GetString("ManageGeoids_ExtractingGeoidProgress", resourceCulture);
            }
        }
        
        public static string ManageGeoids_GeoidDescriptionText {
            get {
                return ResourceManager.GetString("ManageGeoids_GeoidDescriptionText", resourceCulture);
            }
        }
        
        public static string ManageGeoids_GeoidModelDescription {
            get {
                return ResourceManager.GetString("ManageGeoids_GeoidModelDescription", resourceCulture);
            }
        }
        
        public static string ManageGeoids_GeoidModelTitle {
            get {
                return ResourceManager.GetString("ManageGeoids_GeoidModelTitle", resourceCulture);
            }
        }
        
        public static string ManageGeoids_InstallingGeoidProgress {
            get {
                return ResourceManager.GetString("ManageGeoids_InstallingGeoidProgress", resourceCulture);
            }
        }
        
        public static string ManageGeoids_NoneOption {
            get {
                return ResourceManager.GetString("ManageGeoids_NoneOption", resourceCulture);
            }
        }
        
        public static string ManageGeoids_PickGeoidFilePrompt {
            get {
                return ResourceManager.GetString("ManageGeoids_PickGeoidFilePrompt", resourceCulture);
            }
        }
        
        public static string ManageGeoids_SettingsDisplayName {
            get {
                return ResourceManager.GetString("ManageGeoids_SettingsDisplayName", resourceCulture);
            }
        }
        
        public static string ManageGeoids_UnsupportedGeoidFormatError {
            get {
                return ResourceManager.GetString("ManageGeoids_UnsupportedGeoidFormatError", resourceCulture);
            }
        }
        
        public static string ManageNtrip_ActionNtripProfileTitle {
            get {
                return ResourceManager.GetString("ManageNtrip_ActionNtripProfileTitle", resourceCulture);
            }
        }
        
        public static string ManageNtrip_CannotUndoWarning {
            get {
                return ResourceManager.GetString("ManageNtrip_CannotUndoWarning", resourceCulture);
            }
        }
        
        public static string ManageNtrip_CopyButton {
            get {
                return ResourceManager.GetString("ManageNtrip_CopyButton", resourceCulture);
            }
        }
        
        public static string ManageNtrip_CopyProfileButton {
            get {
                return ResourceManager.GetString("ManageNtrip_CopyProfileButton", resourceCulture);
            }
        }
        
        public static string ManageNtrip_CopySuffix {
            get {
                return ResourceManager.GetString("ManageNtrip_CopySuffix", resourceCulture);
            }
        }
        
        public static string ManageNtrip_DeleteConfirmation {
            get {
                return ResourceManager.GetString("ManageNtrip_DeleteConfirmation", resourceCulture);
            }
        }
        
        public static string ManageNtrip_DeleteFailedError {
            get {
                return ResourceManager.GetString("ManageNtrip_DeleteFailedError", resourceCulture);
            }
        }
        
        public static string ManageNtrip_ImportProfileTitle {
            get {
                return ResourceManager.GetString("ManageNtrip_ImportProfileTitle", resourceCulture);
            }
        }
        
        public static string ManageNtrip_InvalidProfileFileError {
            get {
                return ResourceManager.GetString("ManageNtrip_InvalidProfileFileError", resourceCulture);
            }
        }
        
        public static string ManageNtrip_ProfileAlreadyExistsError {
            get {
                return ResourceManager.GetString("ManageNtrip_ProfileAlreadyExistsError", resourceCulture);
            }
        }
        
        public static string ManageNtrip_ProfileNameLabel {
            get {
                return ResourceManager.GetString("ManageNtrip_ProfileNameLabel", resourceCulture);
            }
        }
        
        public static string ManageNtrip_ProfileNameValidationError {
            get {
                return ResourceManager.GetString("ManageNtrip_ProfileNameValidationError", resourceCulture);
            }
        }
        
        public static string ManageNtrip_ShareButton {
            get {
                return ResourceManager.GetString("ManageNtrip_ShareButton", resourceCulture);
            }
        }
        
        public static string ManageNtrip_StopButton {
            get {
                return ResourceManager.GetString("ManageNtrip_StopButton", resourceCulture);
            }
        }
        
        public static string ManageNtrip_TestButton {
            get {
                return ResourceManager.GetString("ManageNtrip_TestButton", resourceCulture);
            }
        }
        
        public static string ManageReferenceLayers {
            get {
                return ResourceManager.GetString("ManageReferenceLayers", resourceCulture);
            }
        }
        
        public static string Map {
            get {
                return ResourceManager.GetString("Map", resourceCulture);
            }
        }
        
        public static string Map_AcceptAnywayAction {
            get {
                return ResourceManager.GetString("Map_AcceptAnywayAction", resourceCulture);
            }
        }
        
        public static string Map_AccuracyDeadReckoning {
            get {
                return ResourceManager.GetString("Map_AccuracyDeadReckoning", resourceCulture);
            }
        }
        
        public static string Map_AccuracyDgpsFix {
            get {
                return ResourceManager.GetString("Map_AccuracyDgpsFix", resourceCulture);
            }
        }
        
        public static string Map_AccuracyGpsFix {
            get {
                return ResourceManager.GetString("Map_AccuracyGpsFix", resourceCulture);
            }
        }
        
        public static string Map_AccuracyInvalidFix {
            get {
                return ResourceManager.GetString("Map_AccuracyInvalidFix", resourceCulture);
            }
        }
        
        public static string Map_AccuracyManual {
            get {
                return ResourceManager.GetString("Map_AccuracyManual", resourceCulture);
            }
        }
        
        public static string Map_AccuracyNotAvailable {
            get {
                return ResourceManager.GetString("Map_AccuracyNotAvailable", resourceCulture);
            }
        }
        
        public static string Map_AccuracyPps {
            get {
                return ResourceManager.GetString("Map_AccuracyPps", resourceCulture);
            }
        }
        
        public static string Map_AccuracyRtk {
            get {
                return ResourceManager.GetString("Map_AccuracyRtk", resourceCulture);
            }
        }
        
        public static string Map_AccuracyRtkFloat {
            get {
                return ResourceManager.GetString("Map_AccuracyRtkFloat", resourceCulture);
            }
        }
        
        public static string Map_AccuracySbas {
            get {
                return ResourceManager.GetString("Map_AccuracySbas", resourceCulture);
            }
        }
        
        public static string Map_AccuracySimulation {
            get {
                return ResourceManager.GetString("Map_AccuracySimulation", resourceCulture);
            }
        }
        
        public static string Map_ActiveFeatureMustBeSavedMessageFormat {
            get {
                return ResourceManager.GetString("Map_ActiveFeatureMustBeSavedMessageFormat", resourceCulture);
            }
        }
        
        public static string Map_BeginDownloadAction {
            get {
                return ResourceManager.GetString("Map_BeginDownloadAction", resourceCulture);
            }
        }
        
        public static string Map_DeselectAll {
            get {
                return ResourceManager.GetString("Map_DeselectAll", resourceCulture);
            }
        }
        
        public static string Map_DiscardAction {
            get {
                return ResourceManager.GetString("Map_DiscardAction", resourceCulture);
            }
        }
        
        public static string Map_DownAction {
            get {
                return ResourceManager.GetString("Map_DownAction", resourceCulture);
            }
        }
        
        public static string Map_DownloadingInBackgroundFormat {
            get {
                return ResourceManager.GetString("Map_DownloadingInBackgroundFormat", resourceCulture);
            }
        }
        
        public static string Map_DownloadReferenceLayerMessageFormat {
            get {
                return ResourceManager.GetString("Map_DownloadReferenceLayerMessageFormat", resourceCulture);
            }
        }
        
        public static string Map_DownloadReferenceLayerTitle {
            get {
                return ResourceManager.GetString("Map_DownloadReferenceLayerTitle", resourceCulture);
            }
        }
        
        public static string Map_EheDisplayFormat {
            get {
                return ResourceManager.GetString("Map_EheDisplayFormat", resourceCulture);
            }
        }
        
        public static string Map_FailedToLoadReferenceLayerSettings {
            get {
                return ResourceManager.GetString("Map_FailedToLoadReferenceLayerSettings", resourceCulture);
            }
        }
        
        public static string Map_FilteredByMapView {
            get {
                return ResourceManager.GetString("Map_FilteredByMapView", resourceCulture);
            }
        }
        
        public static string Map_GeometriesCountFormat {
            get {
                return ResourceManager.GetString("Map_GeometriesCountFormat", resourceCulture);
            }
        }
        
        public static string Map_GeometriesVisibleCountFormat {
            get {
                return ResourceManager.GetString("Map_GeometriesVisibleCountFormat", resourceCulture);
            }
        }
        
        public static string Map_GeometryTypeLine {
            get {
                return ResourceManager.GetString("Map_GeometryTypeLine", resourceCulture);
            }
        }
        
        public static string Map_GeometryTypePoint {
            get {
                return ResourceManager.GetString("Map_GeometryTypePoint", resourceCulture);
            }
        }
        
        public static string Map_GeometryTypePolygon {
            get {
                return ResourceManager.GetString("Map_GeometryTypePolygon", resourceCulture);
            }
        }
        
        public static string Map_GpsRequiredForRecordMessageFormat {
            get {
                return ResourceManager.GetString("Map_GpsRequiredForRecordMessageFormat", resourceCulture);
            }
        }
        
        public static string Map_JustNow {
            get {
                return ResourceManager.GetString("Map_JustNow", resourceCulture);
            }
        }
        
        public static string Map_LayerFailedToLoadMessage {
            get {
                return ResourceManager.GetString("Map_LayerFailedToLoadMessage", resourceCulture);
            }
        }
        
        public static string Map_MappingAlreadyInProgressTitle {
            get {
                return ResourceManager.GetString("Map_MappingAlreadyInProgressTitle", resourceCulture);
            }
        }
        
        public static string Map_MinutesAgoFormat {
            get {
                return ResourceManager.GetString("Map_MinutesAgoFormat", resourceCulture);
            }
        }
        
        public static string Map_OfflineLayerImportUnsuccessful {
            get {
                return ResourceManager.GetString("Map_OfflineLayerImportUnsuccessful", resourceCulture);
            }
        }
        
        public static string Map_OfflineUseNotSupportedMessageFormat {
            get {
                return ResourceManager.GetString("Map_OfflineUseNotSupportedMessageFormat", resourceCulture);
            }
        }
        
        public static string Map_OfflineUseNotSupportedTitle {
            get {
                return ResourceManager.GetString("Map_OfflineUseNotSupportedTitle", resourceCulture);
            }
        }
        
        public static string Map_OneMinuteAgo {
            get {
                return ResourceManager.GetString("Map_OneMinuteAgo", resourceCulture);
            }
        }
        
        public static string Map_OrderLayers {
            get {
                return ResourceManager.GetString("Map_OrderLayers", resourceCulture);
            }
        }
        
        public static string Map_RecoverUnfinishedGeometryMessageFormat {
            get {
                return ResourceManager.GetString("Map_RecoverUnfinishedGeometryMessageFormat", resourceCulture);
            }
        }
        
        public static string Map_RecoverUnfinishedGeometryTitle {
            get {
                return ResourceManager.GetString("Map_RecoverUnfinishedGeometryTitle", resourceCulture);
            }
        }
        
        public static string Map_RemoveAction {
            get {
                return ResourceManager.GetString("Map_RemoveAction", resourceCulture);
            }
        }
        
        public static string Map_ResumeAction {
            get {
                return ResourceManager.GetString("Map_ResumeAction", resourceCulture);
            }
        }
        
        public static string Map_SecondsAgoFormat {
            get {
                return ResourceManager.GetString("Map_SecondsAgoFormat", resourceCulture);
            }
        }
        
        public static string Map_UpAction {
            get {
                return ResourceManager.GetString("Map_UpAction", resourceCulture);
            }
        }
        
        public static string Map_ZoomInToViewGeometry {
            get {
                return ResourceManager.GetString("Map_ZoomInToViewGeometry", resourceCulture);
            }
        }
        
        public static string MapBoxVectorTiles {
            get {
                return ResourceManager.GetString("MapBoxVectorTiles", resourceCulture);
            }
        }
        
        public static string MapFeature_AddPointButton {
            get {
                return ResourceManager.GetString("MapFeature_AddPointButton", resourceCulture);
            }
        }
        
        public static string MapFeature_AdjustFormat {
            get {
                return ResourceManager.GetString("MapFeature_AdjustFormat", resourceCulture);
            }
        }
        
        public static string MapFeature_AverageButton {
            get {
                return ResourceManager.GetString("MapFeature_AverageButton", resourceCulture);
            }
        }
        
        public static string MapFeature_AverageGpsButton {
            get {
                return ResourceManager.GetString("MapFeature_AverageGpsButton", resourceCulture);
            }
        }
        
        public static string MapFeature_AveragingStatusFormat {
            get {
                return ResourceManager.GetString("MapFeature_AveragingStatusFormat", resourceCulture);
            }
        }
        
        public static string MapFeature_AwayLabel {
            get {
                return ResourceManager.GetString("MapFeature_AwayLabel", resourceCulture);
            }
        }
        
        public static string MapFeature_CancelledNoDataPointsFormat {
            get {
                return ResourceManager.GetString("MapFeature_CancelledNoDataPointsFormat", resourceCulture);
            }
        }
        
        public static string MapFeature_CaptureGpsButton {
            get {
                return ResourceManager.GetString("MapFeature_CaptureGpsButton", resourceCulture);
            }
        }
        
        public static string MapFeature_DistanceVerticesFormat {
            get {
                return ResourceManager.GetString("MapFeature_DistanceVerticesFormat", resourceCulture);
            }
        }
        
        public static string MapFeature_EditMultiGeometryNotSupportedMessage {
            get {
                return ResourceManager.GetString("MapFeature_EditMultiGeometryNotSupportedMessage", resourceCulture);
            }
        }
        
        public static string MapFeature_EditMultiGeometryNotSupportedTitle {
            get {
                return ResourceManager.GetString("MapFeature_EditMultiGeometryNotSupportedTitle", resourceCulture);
            }
        }
        
        public static string MapFeature_FailedToAddPointNoGps {
            get {
                return ResourceManager.GetString("MapFeature_FailedToAddPointNoGps", resourceCulture);
            }
        }
        
        public static string MapFeature_FinishAction {
            get {
                return ResourceManager.GetString("MapFeature_FinishAction", resourceCulture);
            }
        }
        
        public static string MapFeature_FinishButton {
            get {
                return ResourceManager.GetString("MapFeature_FinishButton", resourceCulture);
            }
        }
        
        public static string MapFeature_FinishGeometryMessageFormat {
            get {
                return ResourceManager.GetString("MapFeature_FinishGeometryMessageFormat", resourceCulture);
            }
        }
        
        public static string MapFeature_InvalidLineMessage {
            get {
                return ResourceManager.GetString("MapFeature_InvalidLineMessage", resourceCulture);
            }
        }
        
        public static string MapFeature_InvalidPolygonMessage {
            get {
                return ResourceManager.GetString("MapFeature_InvalidPolygonMessage", resourceCulture);
            }
        }
        
        public static string MapFeature_MapANewFormat {
            get {
                return ResourceManager.GetString("MapFeature_MapANewFormat", resourceCulture);
            }
        }
        
        public static string MapFeature_MethodButton {
            get {
                return ResourceManager.GetString("MapFeature_MethodButton", resourceCulture);
            }
        }
        
        public static string MapFeature_MoveButton {
            get {
                return ResourceManager.GetString("MapFeature_MoveButton", resourceCulture);
            }
        }
        
        public static string MapFeature_MoveFormat {
            get {
                return ResourceManager.GetString("MapFeature_MoveFormat", resourceCulture);
            }
        }
        
        public static string MapFeature_MoveGpsButton {
            get {
                return ResourceManager.GetString("MapFeature_MoveGpsButton", resourceCulture);
            }
        }
        
        public static string MapFeature_NewFormat {
            get {
                return ResourceManager.GetString("MapFeature_NewFormat", resourceCulture);
            }
        }
        
        public static string MapFeature_RemoveButton {
            get {
                return ResourceManager.GetString("MapFeature_RemoveButton", resourceCulture);
            }
        }
        
        public static string MapFeature_StopButton {
            get {
                return ResourceManager.GetString("MapFeature_StopButton", resourceCulture);
            }
        }
        
        public static string MapFeature_StopCountFormat {
            get {
                return ResourceManager.GetString("MapFeature_StopCountFormat", resourceCulture);
            }
        }
        
        public static string MapFeature_TapMapToAddPoint {
            get {
                return ResourceManager.GetString("MapFeature_TapMapToAddPoint", resourceCulture);
            }
        }
        
        public static string MapFeature_UndoButton {
            get {
                return ResourceManager.GetString("MapFeature_UndoButton", resourceCulture);
            }
        }
        
        public static string MapFeature_UnsavedGeometryTitle {
            get {
                return ResourceManager.GetString("MapFeature_UnsavedGeometryTitle", resourceCulture);
            }
        }
        
        public static string MapFeature_UpdateGpsButton {
            get {
                return ResourceManager.GetString("MapFeature_UpdateGpsButton", resourceCulture);
            }
        }
        
        public static string MapFeature_VerticesCountFormat {
            get {
                return ResourceManager.GetString("MapFeature_VerticesCountFormat", resourceCulture);
            }
        }
        
        public static string MapPreferences_GeometryLimitDescription {
            get {
                return ResourceManager.GetString("MapPreferences_GeometryLimitDescription", resourceCulture);
            }
        }
        
        public static string MapPreferences_GeometryLimitTitle {
            get {
                return ResourceManager.GetString("MapPreferences_GeometryLimitTitle", resourceCulture);
            }
        }
        
        public static string MapPreferences_ShowMultiSelectButtonTitle {
            get {
                return ResourceManager.GetString("MapPreferences_ShowMultiSelectButtonTitle", resourceCulture);
            }
        }
        
        public static string MapPreferences_ShowShortcutButtonsTitle {
            get {
                return ResourceManager.GetString("MapPreferences_ShowShortcutButtonsTitle", resourceCulture);
            }
        }
        
        public static string MapPreferences_ShowRotateButtonTitle {
            get {
                return ResourceManager.GetString("MapPreferences_ShowRotateButtonTitle", resourceCulture);
            }
        }
        
        public static string MapPreferences_ShowZoomButtonsTitle {
            get {
                return ResourceManager.GetString("MapPreferences_ShowZoomButtonsTitle", resourceCulture);
            }
        }
        
        public static string MapToExisting {
            get {
                return ResourceManager.GetString("MapToExisting", resourceCulture);
            }
        }
        
        public static string MapToExistingImportDescription {
            get {
                return ResourceManager.GetString("MapToExistingImportDescription", resourceCulture);
            }
        }
        
        public static string MaximizeCompatibility {
            get {
                return ResourceManager.GetString("MaximizeCompatibility", resourceCulture);
            }
        }
        
        public static string Menu_ProjectEditor {
            get {
                return ResourceManager.GetString("Menu_ProjectEditor", resourceCulture);
            }
        }
        
        public static string Menu_Templates {
            get {
                return ResourceManager.GetString("Menu_Templates", resourceCulture);
            }
        }
        
        public static string More {
            get {
                return ResourceManager.GetString("More", resourceCulture);
            }
        }
        
        public static string MoveGeometry {
            get {
                return ResourceManager.GetString("MoveGeometry", resourceCulture);
            }
        }
        
        public static string MoveLabel {
            get {
                return ResourceManager.GetString("MoveLabel", resourceCulture);
            }
        }
        
        public static string Name {
            get {
                return ResourceManager.GetString("Name", resourceCulture);
            }
        }
        
        public static string Navigate_CompassNotPresent {
            get {
                return ResourceManager.GetString("Navigate_CompassNotPresent", resourceCulture);
            }
        }
        
        public static string Navigate_CompassRequiresCalibration {
            get {
                return ResourceManager.GetString("Navigate_CompassRequiresCalibration", resourceCulture);
            }
        }
        
        public static string Navigate_GpsNeededToStartNavigation {
            get {
                return ResourceManager.GetString("Navigate_GpsNeededToStartNavigation", resourceCulture);
            }
        }
        
        public static string Navigate_MapDirectionOfTravel {
            get {
                return ResourceManager.GetString("Navigate_MapDirectionOfTravel", resourceCulture);
            }
        }
        
        public static string Navigate_MapNorthUpOrientation {
            get {
                return ResourceManager.GetString("Navigate_MapNorthUpOrientation", resourceCulture);
            }
        }
        
        public static string Navigate_Move {
            get {
                return ResourceManager.GetString("Navigate_Move", resourceCulture);
            }
        }
        
        public static string Navigate_MoveEast {
            get {
                return ResourceManager.GetString("Navigate_MoveEast", resourceCulture);
            }
        }
        
        public static string Navigate_MoveNorth {
            get {
                return ResourceManager.GetString("Navigate_MoveNorth", resourceCulture);
            }
        }
        
        public static string Navigate_MoveNorthEast {
            get {
                return ResourceManager.GetString("Navigate_MoveNorthEast", resourceCulture);
            }
        }
        
        public static string Navigate_MoveNorthWest {
            get {
                return ResourceManager.GetString("Navigate_MoveNorthWest", resourceCulture);
            }
        }
        
        public static string Navigate_MoveSouth {
            get {
                return ResourceManager.GetString("Navigate_MoveSouth", resourceCulture);
            }
        }
        
        public static string Navigate_MoveSouthEast {
            get {
                return ResourceManager.GetString("Navigate_MoveSouthEast", resourceCulture);
            }
        }
        
        public static string Navigate_MoveSouthWest {
            get {
                return ResourceManager.GetString("Navigate_MoveSouthWest", resourceCulture);
            }
        }
        
        public static string Navigate_MoveWest {
            get {
                return ResourceManager.GetString("Navigate_MoveWest", resourceCulture);
            }
        }
        
        public static string Navigate_NoGps {
            get {
                return ResourceManager.GetString("Navigate_NoGps", resourceCulture);
            }
        }
        
        public static string NavigateBack {
            get {
                return ResourceManager.GetString("NavigateBack", resourceCulture);
            }
        }
        
        public static string Project_ChangeSubscriptionMessage {
            get {
                return ResourceManager.GetString("Project_ChangeSubscriptionMessage", resourceCulture);
            }
        }
        
        public static string Project_ChangeSubscriptionTitle {
            get {
                return ResourceManager.GetString("Project_ChangeSubscriptionTitle", resourceCulture);
            }
        }
        
        public static string Project_ConfirmPushCloudMessage {
            get {
                return ResourceManager.GetString("Project_ConfirmPushCloudMessage", resourceCulture);
            }
        }
        
        public static string Project_CreatingDatabase {
            get {
                return ResourceManager.GetString("Project_CreatingDatabase", resourceCulture);
            }
        }
        
        public static string Project_DeviceOfflineMessage {
            get {
                return ResourceManager.GetString("Project_DeviceOfflineMessage", resourceCulture);
            }
        }
        
        public static string Project_DeviceOfflineTitle {
            get {
                return ResourceManager.GetString("Project_DeviceOfflineTitle", resourceCulture);
            }
        }
        
        public static string Project_FailedConvertCloud {
            get {
                return ResourceManager.GetString("Project_FailedConvertCloud", resourceCulture);
            }
        }
        
        public static string Project_FailedCreateDatabase {
            get {
                return ResourceManager.GetString("Project_FailedCreateDatabase", resourceCulture);
            }
        }
        
        public static string Project_FailedEditProjectGeneral {
            get {
                return ResourceManager.GetString("Project_FailedEditProjectGeneral", resourceCulture);
            }
        }
        
        public static string Project_FailedEditProjectNetwork {
            get {
                return ResourceManager.GetString("Project_FailedEditProjectNetwork", resourceCulture);
            }
        }
        
        public static string Project_FailedFindProjectInfo {
            get {
                return ResourceManager.GetString("Project_FailedFindProjectInfo", resourceCulture);
            }
        }
    }
}
