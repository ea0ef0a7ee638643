namespace Galsanex.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class StringResources {
        
        public static string SearchOrAdd {
            get {
                return ResourceManager.GetString("SearchOrAdd", resourceCulture);
            }
        }
        
        public static string SelectAll {
            get {
                return ResourceManager.GetString("SelectAll", resourceCulture);
            }
        }
        
        public static string SelectDevice_CouldNotRetrieveDevices {
            get {
                return ResourceManager.GetString("SelectDevice_CouldNotRetrieveDevices", resourceCulture);
            }
        }
        
        public static string SelectDevice_FailedToDeactivate {
            get {
                return ResourceManager.GetString("SelectDevice_FailedToDeactivate", resourceCulture);
            }
        }
        
        public static string SelectFile {
            get {
                return ResourceManager.GetString("SelectFile", resourceCulture);
            }
        }
        
        public static string SelectList_ChangeColor {
            get {
                return ResourceManager.GetString("SelectList_ChangeColor", resourceCulture);
            }
        }
        
        public static string SelectList_ConfirmDeleteAll {
            get {
                return ResourceManager.GetString("SelectList_ConfirmDeleteAll", resourceCulture);
            }
        }
        
        public static string SelectList_ConfirmDeleteAllMessage {
            get {
                return ResourceManager.GetString("SelectList_ConfirmDeleteAllMessage", resourceCulture);
            }
        }
        
        public static string SelectList_DefaultAssignRequired {
            get {
                return ResourceManager.GetString("SelectList_DefaultAssignRequired", resourceCulture);
            }
        }
        
        public static string SelectList_DuplicateItemMessage {
            get {
                return ResourceManager.GetString("SelectList_DuplicateItemMessage", resourceCulture);
            }
        }
        
        public static string SelectList_ImportErrorFileInUse {
            get {
                return ResourceManager.GetString("SelectList_ImportErrorFileInUse", resourceCulture);
            }
        }
        
        public static string SelectList_ImportErrorGeneric {
            get {
                return ResourceManager.GetString("SelectList_ImportErrorGeneric", resourceCulture);
            }
        }
        
        public static string SelectList_ImportFirstColumn {
            get {
                return ResourceManager.GetString("SelectList_ImportFirstColumn", resourceCulture);
            }
        }
        
        public static string SelectList_InvalidCsvHeader {
            get {
                return ResourceManager.GetString("SelectList_InvalidCsvHeader", resourceCulture);
            }
        }
        
        public static string SelectList_InvalidCsvHeaderTitle {
            get {
                return ResourceManager.GetString("SelectList_InvalidCsvHeaderTitle", resourceCulture);
            }
        }
        
        public static string SelectList_MultiColumnNotSupported {
            get {
                return ResourceManager.GetString("SelectList_MultiColumnNotSupported", resourceCulture);
            }
        }
        
        public static string SelectList_NoItemSelected {
            get {
                return ResourceManager.GetString("SelectList_NoItemSelected", resourceCulture);
            }
        }
        
        public static string SelectList_NoItemSelectedTitle {
            get {
                return ResourceManager.GetString("SelectList_NoItemSelectedTitle", resourceCulture);
            }
        }
        
        public static string SelectList_NotYetImplementedTitle {
            get {
                return ResourceManager.GetString("SelectList_NotYetImplementedTitle", resourceCulture);
            }
        }
        
        public static string SelectList_RemoveDefault {
            get {
                return ResourceManager.GetString("SelectList_RemoveDefault", resourceCulture);
            }
        }
        
        public static string SelectList_RenameItem {
            get {
                return ResourceManager.GetString("SelectList_RenameItem", resourceCulture);
            }
        }
        
        public static string SelectList_SetDefault {
            get {
                return ResourceManager.GetString("SelectList_SetDefault", resourceCulture);
            }
        }
        
        public static string SelectList_SharedListEditError {
            get {
                return ResourceManager.GetString("SelectList_SharedListEditError", resourceCulture);
            }
        }
        
        public static string SelectList_SharedListTitle {
            get {
                return ResourceManager.GetString("SelectList_SharedListTitle", resourceCulture);
            }
        }
        
        public static string SelectProjectType {
            get {
                return ResourceManager.GetString("SelectProjectType", resourceCulture);
            }
        }
        
        public static string Settings {
            get {
                return ResourceManager.GetString("Settings", resourceCulture);
            }
        }
        
        public static string SettingsMenu_CloseProject {
            get {
                return ResourceManager.GetString("SettingsMenu_CloseProject", resourceCulture);
            }
        }
        
        public static string SettingsMenu_CloseProjectPrompt {
            get {
                return ResourceManager.GetString("SettingsMenu_CloseProjectPrompt", resourceCulture);
            }
        }
        
        public static string SettingsMenu_GpsConnection {
            get {
                return ResourceManager.GetString("SettingsMenu_GpsConnection", resourceCulture);
            }
        }
        
        public static string SettingsMenu_OpenProject {
            get {
                return ResourceManager.GetString("SettingsMenu_OpenProject", resourceCulture);
            }
        }
        
        public static string SettingsMenu_Preferences {
            get {
                return ResourceManager.GetString("SettingsMenu_Preferences", resourceCulture);
            }
        }
        
        public static string Shape {
            get {
                return ResourceManager.GetString("Shape", resourceCulture);
            }
        }
        
        public static string Shapefile_ContinueExport {
            get {
                return ResourceManager.GetString("Shapefile_ContinueExport", resourceCulture);
            }
        }
        
        public static string Shapefile_OutputDirectoryNotEmpty {
            get {
                return ResourceManager.GetString("Shapefile_OutputDirectoryNotEmpty", resourceCulture);
            }
        }
        
        public static string Share {
            get {
                return ResourceManager.GetString("Share", resourceCulture);
            }
        }
        
        public static string SharedItemProcessingFailureMessage {
            get {
                return ResourceManager.GetString("SharedItemProcessingFailureMessage", resourceCulture);
            }
        }
        
        public static string Sharing {
            get {
                return ResourceManager.GetString("Sharing", resourceCulture);
            }
        }
        
        public static string SignIn {
            get {
                return ResourceManager.GetString("SignIn", resourceCulture);
            }
        }
        
        public static string Skip {
            get {
                return ResourceManager.GetString("Skip", resourceCulture);
            }
        }
        
        public static string SkipAll {
            get {
                return ResourceManager.GetString("SkipAll", resourceCulture);
            }
        }
        
        public static string SpatialRef_DatumPrefix {
            get {
                return ResourceManager.GetString("SpatialRef_DatumPrefix", resourceCulture);
            }
        }
        
        public static string SpatialRef_DisplayCoordinateSystemDescription {
            get {
                return ResourceManager.GetString("SpatialRef_DisplayCoordinateSystemDescription", resourceCulture);
            }
        }
        
        public static string SpatialRef_DisplayCoordinateSystemTitle {
            get {
                return ResourceManager.GetString("SpatialRef_DisplayCoordinateSystemTitle", resourceCulture);
            }
        }
        
        public static string SpatialRef_AutoDescriptionText {
            get {
                return ResourceManager.GetString("SpatialRef_AutoDescriptionText", resourceCulture);
            }
        }
        
        public static string SpatialRef_CouldNotLoadCoordinateSystem {
            get {
                return ResourceManager.GetString("SpatialRef_CouldNotLoadCoordinateSystem", resourceCulture);
            }
        }
        
        public static string SpatialRef_NoDetailsAvailable {
            get {
                return ResourceManager.GetString("SpatialRef_NoDetailsAvailable", resourceCulture);
            }
        }
        
        public static string SpatialRef_SelectCoordinateSystemForDisplay {
            get {
                return ResourceManager.GetString("SpatialRef_SelectCoordinateSystemForDisplay", resourceCulture);
            }
        }
        
        public static string SpatialRef_SpecifyEPSGDescription {
            get {
                return ResourceManager.GetString("SpatialRef_SpecifyEPSGDescription", resourceCulture);
            }
        }
        
        public static string SpatialRef_UTMDescriptionText {
            get {
                return ResourceManager.GetString("SpatialRef_UTMDescriptionText", resourceCulture);
            }
        }
        
        public static string Specify {
            get {
                return ResourceManager.GetString("Specify", resourceCulture);
            }
        }
        
        public static string Start {
            get {
                return ResourceManager.GetString("Start", resourceCulture);
            }
        }
        
        public static string StartScreen_ChooseToBegin {
            get {
                return ResourceManager.GetString("StartScreen_ChooseToBegin", resourceCulture);
            }
        }
        
        public static string StartScreen_FailedToLoad {
            get {
                return ResourceManager.GetString("StartScreen_FailedToLoad", resourceCulture);
            }
        }
        
        public static string StartScreen_NoProjectHierarchy {
            get {
                return ResourceManager.GetString("StartScreen_NoProjectHierarchy", resourceCulture);
            }
        }
        
        public static string StartScreen_SelectFormType {
            get {
                return ResourceManager.GetString("StartScreen_SelectFormType", resourceCulture);
            }
        }
        
        public static string Status {
            get {
                return ResourceManager.GetString("Status", resourceCulture);
            }
        }
        
        public static string StringEditor_UnsupportedDataType {
            get {
                return ResourceManager.GetString("StringEditor_UnsupportedDataType", resourceCulture);
            }
        }
        
        public static string StringEditor_UnsupportedValueTypeFormat {
            get {
                return ResourceManager.GetString("StringEditor_UnsupportedValueTypeFormat", resourceCulture);
            }
        }
        
        public static string Style_ApplyingToFilter {
            get {
                return ResourceManager.GetString("Style_ApplyingToFilter", resourceCulture);
            }
        }
        
        public static string Sync_AbortSync {
            get {
                return ResourceManager.GetString("Sync_AbortSync", resourceCulture);
            }
        }
        
        public static string Sync_AppUpdateRequired {
            get {
                return ResourceManager.GetString("Sync_AppUpdateRequired", resourceCulture);
            }
        }
        
        public static string Sync_AppUpdateRequiredTitle {
            get {
                return ResourceManager.GetString("Sync_AppUpdateRequiredTitle", resourceCulture);
            }
        }
        
        public static string Sync_BackupCreated {
            get {
                return ResourceManager.GetString("Sync_BackupCreated", resourceCulture);
            }
        }
        
        public static string Sync_RecoveredAttachment {
            get {
                return ResourceManager.GetString("Sync_RecoveredAttachment", resourceCulture);
            }
        }
        
        public static string Sync_RecoveredAttachments {
            get {
                return ResourceManager.GetString("Sync_RecoveredAttachments", resourceCulture);
            }
        }

        public static string Sync_PermissionBlockedTitle {
            get {
                return ResourceManager.GetString("Sync_PermissionBlockedTitle", resourceCulture);
            }
        }

        public static string Sync_PermissionBlockedMessage {
            get {
                return ResourceManager.GetString("Sync_PermissionBlockedMessage", resourceCulture);
            }
        }

        public static string Sync_PermissionBlockedReset {
            get {
                return ResourceManager.GetString("Sync_PermissionBlockedReset", resourceCulture);
            }
        }

        public static string Sync_ResetComplete {
            get {
                return ResourceManager.GetString("Sync_ResetComplete", resourceCulture);
            }
        }
        
        public static string Sync_ResetProgressBackingUp {
            get {
                return ResourceManager.GetString("Sync_ResetProgressBackingUp", resourceCulture);
            }
        }
        
        public static string Sync_ResetProgressDownloading {
            get {
                return ResourceManager.GetString("Sync_ResetProgressDownloading", resourceCulture);
            }
        }

        public static string Sync_ResetBackupFailed {
            get {
                return ResourceManager.GetString("Sync_ResetBackupFailed", resourceCulture);
            }
        }
        
        public static string Sync_ResetOffline {
            get {
                return ResourceManager.GetString("Sync_ResetOffline", resourceCulture);
            }
        }
        
        public static string Sync_ResetCloudProjectNotFound {
            get {
                return ResourceManager.GetString("Sync_ResetCloudProjectNotFound", resourceCulture);
            }
        }
        
        public static string Sync_ResetFailed {
            get {
                return ResourceManager.GetString("Sync_ResetFailed", resourceCulture);
            }
        }
        
        public static string Sync_ResetFailedAfterDelete {
            get {
                return ResourceManager.GetString("Sync_ResetFailedAfterDelete", resourceCulture);
            }
        }
        
        public static string Sync_CloudSyncFailed {
            get {
                return ResourceManager.GetString("Sync_CloudSyncFailed", resourceCulture);
            }
        }
        
        public static string Sync_CloudSyncFailedPrefix {
            get {
                return ResourceManager.GetString("Sync_CloudSyncFailedPrefix", resourceCulture);
            }
        }
        
        public static string Sync_CloudSyncFailedTitle {
            get {
                return ResourceManager.GetString("Sync_CloudSyncFailedTitle", resourceCulture);
            }
        }
        
        public static string Sync_CloudSynchronizationFailed {
            get {
                return ResourceManager.GetString("Sync_CloudSynchronizationFailed", resourceCulture);
            }
        }
        
        public static string Sync_CompletedWithErrors {
            get {
                return ResourceManager.GetString("Sync_CompletedWithErrors", resourceCulture);
            }
        }
        
        public static string Sync_ConfigureCloudSyncBehavior {
            get {
                return ResourceManager.GetString("Sync_ConfigureCloudSyncBehavior", resourceCulture);
            }
        }
        
        public static string Sync_ConfigurePreferencePrompt {
            get {
                return ResourceManager.GetString("Sync_ConfigurePreferencePrompt", resourceCulture);
            }
        }
        
        public static string Sync_ConfigureSettings {
            get {
                return ResourceManager.GetString("Sync_ConfigureSettings", resourceCulture);
            }
        }
        
        public static string Sync_Discard {
            get {
                return ResourceManager.GetString("Sync_Discard", resourceCulture);
            }
        }
        
        public static string Sync_DontShowAgain {
            get {
                return ResourceManager.GetString("Sync_DontShowAgain", resourceCulture);
            }
        }
        
        public static string Sync_DoThisForAll {
            get {
                return ResourceManager.GetString("Sync_DoThisForAll", resourceCulture);
            }
        }
        
        public static string Sync_FailedToPushDetails {
            get {
                return ResourceManager.GetString("Sync_FailedToPushDetails", resourceCulture);
            }
        }
        
        public static string Sync_FailedToPushToCloud {
            get {
                return ResourceManager.GetString("Sync_FailedToPushToCloud", resourceCulture);
            }
        }
        
        public static string Sync_FailedToSyncCheckConnection {
            get {
                return ResourceManager.GetString("Sync_FailedToSyncCheckConnection", resourceCulture);
            }
        }
        
        public static string Sync_LicenseNotFound {
            get {
                return ResourceManager.GetString("Sync_LicenseNotFound", resourceCulture);
            }
        }
        
        public static string Sync_ManualCloudSync {
            get {
                return ResourceManager.GetString("Sync_ManualCloudSync", resourceCulture);
            }
        }
        
        public static string Sync_NoAccessToProject {
            get {
                return ResourceManager.GetString("Sync_NoAccessToProject", resourceCulture);
            }
        }
        
        public static string Sync_SkipForNow {
            get {
                return ResourceManager.GetString("Sync_SkipForNow", resourceCulture);
            }
        }
        
        public static string Tabs {
            get {
                return ResourceManager.GetString("Tabs", resourceCulture);
            }
        }
        
        public static string Template_AlreadyExists {
            get {
                return ResourceManager.GetString("Template_AlreadyExists", resourceCulture);
            }
        }
        
        public static string Template_FailedToImport {
            get {
                return ResourceManager.GetString("Template_FailedToImport", resourceCulture);
            }
        }
        
        public static string Template_IsObsolete {
            get {
                return ResourceManager.GetString("Template_IsObsolete", resourceCulture);
            }
        }
        
        public static string Template_IsObsoleteMessage {
            get {
                return ResourceManager.GetString("Template_IsObsoleteMessage", resourceCulture);
            }
        }
        
        public static string Template_NameExists {
            get {
                return ResourceManager.GetString("Template_NameExists", resourceCulture);
            }
        }
        
        public static string Template_NameExistsMessage {
            get {
                return ResourceManager.GetString("Template_NameExistsMessage", resourceCulture);
            }
        }
        
        public static string Template_OnlineNotAvailable {
            get {
                return ResourceManager.GetString("Template_OnlineNotAvailable", resourceCulture);
            }
        }
        
        public static string Template_PickProjectBase {
            get {
                return ResourceManager.GetString("Template_PickProjectBase", resourceCulture);
            }
        }
        
        public static string Template_PickSampleBase {
            get {
                return ResourceManager.GetString("Template_PickSampleBase", resourceCulture);
            }
        }
        
        public static string Template_SelectSample {
            get {
                return ResourceManager.GetString("Template_SelectSample", resourceCulture);
            }
        }
        
        public static string Template_SelectTemplate {
            get {
                return ResourceManager.GetString("Template_SelectTemplate", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_AbortNewTemplate {
            get {
                return ResourceManager.GetString("TemplateDesigner_AbortNewTemplate", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_CancelNewTemplate {
            get {
                return ResourceManager.GetString("TemplateDesigner_CancelNewTemplate", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_CorruptTemplateMessage {
            get {
                return ResourceManager.GetString("TemplateDesigner_CorruptTemplateMessage", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_CreateNewGroup {
            get {
                return ResourceManager.GetString("TemplateDesigner_CreateNewGroup", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_DeletionFailed {
            get {
                return ResourceManager.GetString("TemplateDesigner_DeletionFailed", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_DuplicateRecordTypeIds {
            get {
                return ResourceManager.GetString("TemplateDesigner_DuplicateRecordTypeIds", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_FailedToDeleteRecordType {
            get {
                return ResourceManager.GetString("TemplateDesigner_FailedToDeleteRecordType", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_FailedToImport {
            get {
                return ResourceManager.GetString("TemplateDesigner_FailedToImport", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_FailedToLoadTemplate {
            get {
                return ResourceManager.GetString("TemplateDesigner_FailedToLoadTemplate", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_FailedToRepairTemplate {
            get {
                return ResourceManager.GetString("TemplateDesigner_FailedToRepairTemplate", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_FailedToMoveUp {
            get {
                return ResourceManager.GetString("TemplateDesigner_FailedToMoveUp", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_FailedToReorderRecordType {
            get {
                return ResourceManager.GetString("TemplateDesigner_FailedToReorderRecordType", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_FailedToSaveTemplate {
            get {
                return ResourceManager.GetString("TemplateDesigner_FailedToSaveTemplate", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_GroupConfirmMessage {
            get {
                return ResourceManager.GetString("TemplateDesigner_GroupConfirmMessage", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_GroupTitle {
            get {
                return ResourceManager.GetString("TemplateDesigner_GroupTitle", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_HasAssociatedRecords {
            get {
                return ResourceManager.GetString("TemplateDesigner_HasAssociatedRecords", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_HasDataConfirmDelete {
            get {
                return ResourceManager.GetString("TemplateDesigner_HasDataConfirmDelete", resourceCulture);
            }
        }

        public static string TemplateDesigner_ConfirmDeleteRecordsSingle {
            get {
                return ResourceManager.GetString("TemplateDesigner_ConfirmDeleteRecordsSingle", resourceCulture);
            }
        }

        public static string TemplateDesigner_ConfirmDeleteRecordsPlural {
            get {
                return ResourceManager.GetString("TemplateDesigner_ConfirmDeleteRecordsPlural", resourceCulture);
            }
        }

        public static string TemplateDesigner_ImportFailed {
            get {
                return ResourceManager.GetString("TemplateDesigner_ImportFailed", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_ImportingTemplateData {
            get {
                return ResourceManager.GetString("TemplateDesigner_ImportingTemplateData", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_InvalidTemplate {
            get {
                return ResourceManager.GetString("TemplateDesigner_InvalidTemplate", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_LoadingTemplate {
            get {
                return ResourceManager.GetString("TemplateDesigner_LoadingTemplate", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_NewTemplate {
            get {
                return ResourceManager.GetString("TemplateDesigner_NewTemplate", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_OnlyAdminsCanEdit {
            get {
                return ResourceManager.GetString("TemplateDesigner_OnlyAdminsCanEdit", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_RecordTypes {
            get {
                return ResourceManager.GetString("TemplateDesigner_RecordTypes", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_Repair {
            get {
                return ResourceManager.GetString("TemplateDesigner_Repair", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_SaveFailed {
            get {
                return ResourceManager.GetString("TemplateDesigner_SaveFailed", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_SavingTemplate {
            get {
                return ResourceManager.GetString("TemplateDesigner_SavingTemplate", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_SelectTemplateFileToImport {
            get {
                return ResourceManager.GetString("TemplateDesigner_SelectTemplateFileToImport", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_SubHeaderDatabase {
            get {
                return ResourceManager.GetString("TemplateDesigner_SubHeaderDatabase", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_SubHeaderTemplate {
            get {
                return ResourceManager.GetString("TemplateDesigner_SubHeaderTemplate", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_TemplateEditor {
            get {
                return ResourceManager.GetString("TemplateDesigner_TemplateEditor", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_TemplateFailedToLoad {
            get {
                return ResourceManager.GetString("TemplateDesigner_TemplateFailedToLoad", resourceCulture);
            }
        }

        public static string TemplateDesigner_UnsavedChanges {
            get {
                return ResourceManager.GetString("TemplateDesigner_UnsavedChanges", resourceCulture);
            }
        }

        public static string TemplateDesigner_WantToSaveChanges {
            get {
                return ResourceManager.GetString("TemplateDesigner_WantToSaveChanges", resourceCulture);
            }
        }
        
        public static string TemplateManager_ConfirmDeleteMultiple {
            get {
                return ResourceManager.GetString("TemplateManager_ConfirmDeleteMultiple", resourceCulture);
            }
        }
        
        public static string TemplateManager_CopiedTemplatesCount {
            get {
                return ResourceManager.GetString("TemplateManager_CopiedTemplatesCount", resourceCulture);
            }
        }
        
        public static string TemplateManager_CopiedTemplateTo {
            get {
                return ResourceManager.GetString("TemplateManager_CopiedTemplateTo", resourceCulture);
            }
        }
        
        public static string TemplateManager_ExportTemplateError {
            get {
                return ResourceManager.GetString("TemplateManager_ExportTemplateError", resourceCulture);
            }
        }
        
        public static string TemplateManager_FailedToExport {
            get {
                return ResourceManager.GetString("TemplateManager_FailedToExport", resourceCulture);
            }
        }
        
        public static string TemplateManager_SelectExportFolder {
            get {
                return ResourceManager.GetString("TemplateManager_SelectExportFolder", resourceCulture);
            }
        }
        
        public static string TemplateManager_TemplateCopyFailed {
            get {
                return ResourceManager.GetString("TemplateManager_TemplateCopyFailed", resourceCulture);
            }
        }
        
        public static string Templates {
            get {
                return ResourceManager.GetString("Templates", resourceCulture);
            }
        }
        
        public static string TestNtrip_ActiveConnectionWarning {
            get {
                return ResourceManager.GetString("TestNtrip_ActiveConnectionWarning", resourceCulture);
            }
        }
        
        public static string TestNtrip_ApplyButton {
            get {
                return ResourceManager.GetString("TestNtrip_ApplyButton", resourceCulture);
            }
        }
        
        public static string TestNtrip_ApplyCorrectionsPrompt {
            get {
                return ResourceManager.GetString("TestNtrip_ApplyCorrectionsPrompt", resourceCulture);
            }
        }
        
        public static string TestNtrip_ApplyCorrectionsTitle {
            get {
                return ResourceManager.GetString("TestNtrip_ApplyCorrectionsTitle", resourceCulture);
            }
        }
        
        public static string TestNtrip_AwaitingCorrectionsStatus {
            get {
                return ResourceManager.GetString("TestNtrip_AwaitingCorrectionsStatus", resourceCulture);
            }
        }
        
        public static string TestNtrip_BytesLabel {
            get {
                return ResourceManager.GetString("TestNtrip_BytesLabel", resourceCulture);
            }
        }
        
        public static string TestNtrip_CheckGNSSLabel {
            get {
                return ResourceManager.GetString("TestNtrip_CheckGNSSLabel", resourceCulture);
            }
        }
        
        public static string TestNtrip_CheckingGNSSProgress {
            get {
                return ResourceManager.GetString("TestNtrip_CheckingGNSSProgress", resourceCulture);
            }
        }
        
        public static string TestNtrip_CheckingInternetProgress {
            get {
                return ResourceManager.GetString("TestNtrip_CheckingInternetProgress", resourceCulture);
            }
        }
        
        public static string TestNtrip_CheckInternetLabel {
            get {
                return ResourceManager.GetString("TestNtrip_CheckInternetLabel", resourceCulture);
            }
        }
        
        public static string TestNtrip_ConfirmCorrectionsLabel {
            get {
                return ResourceManager.GetString("TestNtrip_ConfirmCorrectionsLabel", resourceCulture);
            }
        }
        
        public static string TestNtrip_ConfirmingCorrectionsProgress {
            get {
                return ResourceManager.GetString("TestNtrip_ConfirmingCorrectionsProgress", resourceCulture);
            }
        }
        
        public static string TestNtrip_ConnectingProgress {
            get {
                return ResourceManager.GetString("TestNtrip_ConnectingProgress", resourceCulture);
            }
        }
        
        public static string TestNtrip_CorrectionsAppliedStatus {
            get {
                return ResourceManager.GetString("TestNtrip_CorrectionsAppliedStatus", resourceCulture);
            }
        }
        
        public static string TestNtrip_CorrectionsApplyingStatus {
            get {
                return ResourceManager.GetString("TestNtrip_CorrectionsApplyingStatus", resourceCulture);
            }
        }
        
        public static string TestNtrip_DataReceivedStatus {
            get {
                return ResourceManager.GetString("TestNtrip_DataReceivedStatus", resourceCulture);
            }
        }
        
        public static string TestNtrip_DefaultTitle {
            get {
                return ResourceManager.GetString("TestNtrip_DefaultTitle", resourceCulture);
            }
        }
        
        public static string TestNtrip_DontApplyButton {
            get {
                return ResourceManager.GetString("TestNtrip_DontApplyButton", resourceCulture);
            }
        }
        
        public static string TestNtrip_FailedConfirmCorrectionsError {
            get {
                return ResourceManager.GetString("TestNtrip_FailedConfirmCorrectionsError", resourceCulture);
            }
        }
        
        public static string TestNtrip_FailedConnectError {
            get {
                return ResourceManager.GetString("TestNtrip_FailedConnectError", resourceCulture);
            }
        }
        
        public static string TestNtrip_FailedReceiveDataError {
            get {
                return ResourceManager.GetString("TestNtrip_FailedReceiveDataError", resourceCulture);
            }
        }
        
        public static string TestNtrip_FailedToActivateWarning {
            get {
                return ResourceManager.GetString("TestNtrip_FailedToActivateWarning", resourceCulture);
            }
        }
        
        public static string TestNtrip_FetchMountPointsWarning {
            get {
                return ResourceManager.GetString("TestNtrip_FetchMountPointsWarning", resourceCulture);
            }
        }
        
        public static string TestNtrip_GBLabel {
            get {
                return ResourceManager.GetString("TestNtrip_GBLabel", resourceCulture);
            }
        }
        
        public static string TestNtrip_GGATimeoutError {
            get {
                return ResourceManager.GetString("TestNtrip_GGATimeoutError", resourceCulture);
            }
        }
        
        public static string TestNtrip_GNSSFixNotValidProgress {
            get {
                return ResourceManager.GetString("TestNtrip_GNSSFixNotValidProgress", resourceCulture);
            }
        }
        
        public static string TestNtrip_GNSSNotConnectedWarning {
            get {
                return ResourceManager.GetString("TestNtrip_GNSSNotConnectedWarning", resourceCulture);
            }
        }
        
        public static string TestNtrip_InvalidCasterAddressError {
            get {
                return ResourceManager.GetString("TestNtrip_InvalidCasterAddressError", resourceCulture);
            }
        }
        
        public static string TestNtrip_KBLabel {
            get {
                return ResourceManager.GetString("TestNtrip_KBLabel", resourceCulture);
            }
        }
        
        public static string TestNtrip_MBLabel {
            get {
                return ResourceManager.GetString("TestNtrip_MBLabel", resourceCulture);
            }
        }
        
        public static string TestNtrip_MountPointNotFoundError {
            get {
                return ResourceManager.GetString("TestNtrip_MountPointNotFoundError", resourceCulture);
            }
        }
        
        public static string TestNtrip_NoCorrectionDataError {
            get {
                return ResourceManager.GetString("TestNtrip_NoCorrectionDataError", resourceCulture);
            }
        }
        
        public static string TestNtrip_NoGNSSDeviceError {
            get {
                return ResourceManager.GetString("TestNtrip_NoGNSSDeviceError", resourceCulture);
            }
        }
        
        public static string TestNtrip_NoGNSSSimulatingProgress {
            get {
                return ResourceManager.GetString("TestNtrip_NoGNSSSimulatingProgress", resourceCulture);
            }
        }
        
        public static string TestNtrip_NoInternetError {
            get {
                return ResourceManager.GetString("TestNtrip_NoInternetError", resourceCulture);
            }
        }
        
        public static string TestNtrip_NoRTKSupportError {
            get {
                return ResourceManager.GetString("TestNtrip_NoRTKSupportError", resourceCulture);
            }
        }
        
        public static string TestNtrip_ReceiveCorrectionsLabel {
            get {
                return ResourceManager.GetString("TestNtrip_ReceiveCorrectionsLabel", resourceCulture);
            }
        }
        
        public static string TestNtrip_TimeoutError {
            get {
                return ResourceManager.GetString("TestNtrip_TimeoutError", resourceCulture);
            }
        }
        
        public static string TestNtrip_ValidateCredentialsLabel {
            get {
                return ResourceManager.GetString("TestNtrip_ValidateCredentialsLabel", resourceCulture);
            }
        }
        
        public static string TestNtrip_ValidatingMountPointProgress {
            get {
                return ResourceManager.GetString("TestNtrip_ValidatingMountPointProgress", resourceCulture);
            }
        }
        
        public static string TestNtrip_WaitingForDataProgress {
            get {
                return ResourceManager.GetString("TestNtrip_WaitingForDataProgress", resourceCulture);
            }
        }
        
        public static string TestNtrip_WaitingGPSPositionProgress {
            get {
                return ResourceManager.GetString("TestNtrip_WaitingGPSPositionProgress", resourceCulture);
            }
        }
        
        public static string TestNtrip_ZeroBytesLabel {
            get {
                return ResourceManager.GetString("TestNtrip_ZeroBytesLabel", resourceCulture);
            }
        }
        
        public static string ToDo {
            get {
                return ResourceManager.GetString("ToDo", resourceCulture);
            }
        }
    }
}
