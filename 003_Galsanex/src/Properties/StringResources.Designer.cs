namespace Galsanex.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public partial class StringResources {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal StringResources() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Galsanex.Properties.StringResources", typeof(StringResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string Abort {
            get {
                return ResourceManager.GetString("Abort", resourceCulture);
            }
        }
        
        public static string About {
            get {
                return ResourceManager.GetString("About", resourceCulture);
            }
        }
        
        public static string About_ExtractingLogs {
            get {
                return ResourceManager.GetString("About_ExtractingLogs", resourceCulture);
            }
        }
        
        public static string About_FailedToExtractLogs {
            get {
                return ResourceManager.GetString("About_FailedToExtractLogs", resourceCulture);
            }
        }
        
        public static string About_ZippingLogs {
            get {
                return ResourceManager.GetString("About_ZippingLogs", resourceCulture);
            }
        }
        
        public static string Account {
            get {
                return ResourceManager.GetString("Account", resourceCulture);
            }
        }
        
        public static string UserAccount_BasicFeatureDataCollection {
            get {
                return ResourceManager.GetString("UserAccount_BasicFeatureDataCollection", resourceCulture);
            }
        }
        
        public static string UserAccount_BasicFeatureLocalStorage {
            get {
                return ResourceManager.GetString("UserAccount_BasicFeatureLocalStorage", resourceCulture);
            }
        }
        
        public static string UserAccount_BasicFeatureViewOnly {
            get {
                return ResourceManager.GetString("UserAccount_BasicFeatureViewOnly", resourceCulture);
            }
        }
        
        public static string UserAccount_BasicFeaturesAccessIntro {
            get {
                return ResourceManager.GetString("UserAccount_BasicFeaturesAccessIntro", resourceCulture);
            }
        }

        public static string UserAccount_BasicFeaturesIntro {
            get {
                return ResourceManager.GetString("UserAccount_BasicFeaturesIntro", resourceCulture);
            }
        }

        public static string UserAccount_StartTrial {
            get {
                return ResourceManager.GetString("UserAccount_StartTrial", resourceCulture);
            }
        }

        public static string UserAccount_TrialInviteSubtext {
            get {
                return ResourceManager.GetString("UserAccount_TrialInviteSubtext", resourceCulture);
            }
        }

        public static string UserAccount_TrialPromoSubtext {
            get {
                return ResourceManager.GetString("UserAccount_TrialPromoSubtext", resourceCulture);
            }
        }

        public static string UserAccount_TryAllFeaturesHeader {
            get {
                return ResourceManager.GetString("UserAccount_TryAllFeaturesHeader", resourceCulture);
            }
        }
        
        public static string Accuracy {
            get {
                return ResourceManager.GetString("Accuracy", resourceCulture);
            }
        }
        
        public static string AccuracyThreshold {
            get {
                return ResourceManager.GetString("AccuracyThreshold", resourceCulture);
            }
        }
        
        public static string AccuracyThresholdDescription {
            get {
                return ResourceManager.GetString("AccuracyThresholdDescription", resourceCulture);
            }
        }
        
        public static string ActivatingTrial {
            get {
                return ResourceManager.GetString("ActivatingTrial", resourceCulture);
            }
        }
        
        public static string Add {
            get {
                return ResourceManager.GetString("Add", resourceCulture);
            }
        }
        
        public static string AddLevelToProjectHierarchyDescription {
            get {
                return ResourceManager.GetString("AddLevelToProjectHierarchyDescription", resourceCulture);
            }
        }
        
        public static string AddProject {
            get {
                return ResourceManager.GetString("AddProject", resourceCulture);
            }
        }
        
        public static string AddProject_AlreadyExistsTitle {
            get {
                return ResourceManager.GetString("AddProject_AlreadyExistsTitle", resourceCulture);
            }
        }
        
        public static string AddProject_FileAlreadyExists {
            get {
                return ResourceManager.GetString("AddProject_FileAlreadyExists", resourceCulture);
            }
        }
        
        public static string AddProject_ImportFailed {
            get {
                return ResourceManager.GetString("AddProject_ImportFailed", resourceCulture);
            }
        }
        
        public static string Allow {
            get {
                return ResourceManager.GetString("Allow", resourceCulture);
            }
        }
        
        public static string AndroidForeground_KeepGpsActiveDescription {
            get {
                return ResourceManager.GetString("AndroidForeground_KeepGpsActiveDescription", resourceCulture);
            }
        }
        
        public static string AndroidForeground_KeepGpsActiveTitle {
            get {
                return ResourceManager.GetString("AndroidForeground_KeepGpsActiveTitle", resourceCulture);
            }
        }
        
        public static string AngularCoordinateFormatDescription {
            get {
                return ResourceManager.GetString("AngularCoordinateFormatDescription", resourceCulture);
            }
        }
        
        public static string AntennaHeight {
            get {
                return ResourceManager.GetString("AntennaHeight", resourceCulture);
            }
        }
        
        public static string AntennaHeightDescription {
            get {
                return ResourceManager.GetString("AntennaHeightDescription", resourceCulture);
            }
        }

        public static string AppName {
            get {
                return ResourceManager.GetString("AppName", resourceCulture);
            }
        }

        public static string AppSettings_ActiveProjectOption {
            get {
                return ResourceManager.GetString("AppSettings_ActiveProjectOption", resourceCulture);
            }
        }
        
        public static string AppSettings_ActiveProjectSyncDescription {
            get {
                return ResourceManager.GetString("AppSettings_ActiveProjectSyncDescription", resourceCulture);
            }
        }
        
        public static string AppSettings_BackgroundSyncDescription {
            get {
                return ResourceManager.GetString("AppSettings_BackgroundSyncDescription", resourceCulture);
            }
        }
        
        public static string AppSettings_BackgroundSyncOption {
            get {
                return ResourceManager.GetString("AppSettings_BackgroundSyncOption", resourceCulture);
            }
        }
        
        public static string AppSettings_CloudSyncTitle {
            get {
                return ResourceManager.GetString("AppSettings_CloudSyncTitle", resourceCulture);
            }
        }
        
        public static string AppSettings_CloudSyncWarning {
            get {
                return ResourceManager.GetString("AppSettings_CloudSyncWarning", resourceCulture);
            }
        }

        public static string AppSettings_ManualOption {
            get {
                return ResourceManager.GetString("AppSettings_ManualOption", resourceCulture);
            }
        }
        
        public static string AppSettings_ManualSyncDescription {
            get {
                return ResourceManager.GetString("AppSettings_ManualSyncDescription", resourceCulture);
            }
        }
        
        public static string Attaching {
            get {
                return ResourceManager.GetString("Attaching", resourceCulture);
            }
        }
        
        public static string AttachingFailedMessage {
            get {
                return ResourceManager.GetString("AttachingFailedMessage", resourceCulture);
            }
        }
        
        public static string Attachment_DefaultName {
            get {
                return ResourceManager.GetString("Attachment_DefaultName", resourceCulture);
            }
        }
        
        public static string Attachment_DownloadedToFormat {
            get {
                return ResourceManager.GetString("Attachment_DownloadedToFormat", resourceCulture);
            }
        }
        
        public static string Attachment_FailedToDownloadFormat {
            get {
                return ResourceManager.GetString("Attachment_FailedToDownloadFormat", resourceCulture);
            }
        }
        
        public static string Attachment_SkipAllFailedDownloads {
            get {
                return ResourceManager.GetString("Attachment_SkipAllFailedDownloads", resourceCulture);
            }
        }
        
        public static string AttachmentName {
            get {
                return ResourceManager.GetString("AttachmentName", resourceCulture);
            }
        }
        
        public static string AttachmentOpenErrorMessage {
            get {
                return ResourceManager.GetString("AttachmentOpenErrorMessage", resourceCulture);
            }
        }
        
        public static string AttachmentSaveErrorMessage {
            get {
                return ResourceManager.GetString("AttachmentSaveErrorMessage", resourceCulture);
            }
        }
        
        public static string AttachmentSizeLimitMessage {
            get {
                return ResourceManager.GetString("AttachmentSizeLimitMessage", resourceCulture);
            }
        }
        
        public static string AttachmentTooLarge {
            get {
                return ResourceManager.GetString("AttachmentTooLarge", resourceCulture);
            }
        }
        
        public static string AutoConfigReceiver_ConfiguringDevice {
            get {
                return ResourceManager.GetString("AutoConfigReceiver_ConfiguringDevice", resourceCulture);
            }
        }
        
        public static string AutoConfigReceiver_FailedToConfigureReceiver {
            get {
                return ResourceManager.GetString("AutoConfigReceiver_FailedToConfigureReceiver", resourceCulture);
            }
        }
        
        public static string AutoConfigure {
            get {
                return ResourceManager.GetString("AutoConfigure", resourceCulture);
            }
        }
        
        public static string Back {
            get {
                return ResourceManager.GetString("Back", resourceCulture);
            }
        }
        
        public static string Battery {
            get {
                return ResourceManager.GetString("Battery", resourceCulture);
            }
        }
        
        public static string Baud {
            get {
                return ResourceManager.GetString("Baud", resourceCulture);
            }
        }
        
        public static string Bluetooth {
            get {
                return ResourceManager.GetString("Bluetooth", resourceCulture);
            }
        }
        
        public static string Bluetooth_AlreadyConnected {
            get {
                return ResourceManager.GetString("Bluetooth_AlreadyConnected", resourceCulture);
            }
        }
        
        public static string Bluetooth_CancelledConnecting {
            get {
                return ResourceManager.GetString("Bluetooth_CancelledConnecting", resourceCulture);
            }
        }
        
        public static string Bluetooth_Disabled {
            get {
                return ResourceManager.GetString("Bluetooth_Disabled", resourceCulture);
            }
        }
        
        public static string Bluetooth_DiscoveryError {
            get {
                return ResourceManager.GetString("Bluetooth_DiscoveryError", resourceCulture);
            }
        }
        
        public static string Bluetooth_FailedToConnect {
            get {
                return ResourceManager.GetString("Bluetooth_FailedToConnect", resourceCulture);
            }
        }
        
        public static string Bluetooth_NotFound {
            get {
                return ResourceManager.GetString("Bluetooth_NotFound", resourceCulture);
            }
        }
        
        public static string BluetoothEnableRequestMessage {
            get {
                return ResourceManager.GetString("BluetoothEnableRequestMessage", resourceCulture);
            }
        }
        
        public static string ButtonParameter_FailedToPerformFormat {
            get {
                return ResourceManager.GetString("ButtonParameter_FailedToPerformFormat", resourceCulture);
            }
        }
        
        public static string ButtonParameter_SelectAnOption {
            get {
                return ResourceManager.GetString("ButtonParameter_SelectAnOption", resourceCulture);
            }
        }
        
        public static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }
        
        public static string CannotDelete {
            get {
                return ResourceManager.GetString("CannotDelete", resourceCulture);
            }
        }
        
        public static string CannotDeleteRecordType {
            get {
                return ResourceManager.GetString("CannotDeleteRecordType", resourceCulture);
            }
        }
        
        public static string CapturePhoto {
            get {
                return ResourceManager.GetString("CapturePhoto", resourceCulture);
            }
        }
        
        public static string CheckDeviceBluetoothSettingsMessage {
            get {
                return ResourceManager.GetString("CheckDeviceBluetoothSettingsMessage", resourceCulture);
            }
        }
        
        public static string Clear {
            get {
                return ResourceManager.GetString("Clear", resourceCulture);
            }
        }
        
        public static string ClickToEdit {
            get {
                return ResourceManager.GetString("ClickToEdit", resourceCulture);
            }
        }
        
        public static string ClickToSelectValue {
            get {
                return ResourceManager.GetString("ClickToSelectValue", resourceCulture);
            }
        }
        
        public static string Close {
            get {
                return ResourceManager.GetString("Close", resourceCulture);
            }
        }

        public static string CloudSyncBehaviorDescription {
            get {
                return ResourceManager.GetString("CloudSyncBehaviorDescription", resourceCulture);
            }
        }

        public static string CloudVersionCheck_FailedMessage {
            get {
                return ResourceManager.GetString("CloudVersionCheck_FailedMessage", resourceCulture);
            }
        }
        
        public static string Common_Complete {
            get {
                return ResourceManager.GetString("Common_Complete", resourceCulture);
            }
        }
        
        public static string Common_EditTemplateFormat {
            get {
                return ResourceManager.GetString("Common_EditTemplateFormat", resourceCulture);
            }
        }
        
        public static string Common_FindExistingFormat {
            get {
                return ResourceManager.GetString("Common_FindExistingFormat", resourceCulture);
            }
        }
        
        public static string Common_LinkAsFormat {
            get {
                return ResourceManager.GetString("Common_LinkAsFormat", resourceCulture);
            }
        }
        
        public static string Common_NewTypeFormat {
            get {
                return ResourceManager.GetString("Common_NewTypeFormat", resourceCulture);
            }
        }
        
        public static string Common_ShareTemplateFormat {
            get {
                return ResourceManager.GetString("Common_ShareTemplateFormat", resourceCulture);
            }
        }
        
        public static string Common_TestFormat {
            get {
                return ResourceManager.GetString("Common_TestFormat", resourceCulture);
            }
        }
        
        public static string Common_TypeLabelFormat {
            get {
                return ResourceManager.GetString("Common_TypeLabelFormat", resourceCulture);
            }
        }
        
        public static string CompleteTask {
            get {
                return ResourceManager.GetString("CompleteTask", resourceCulture);
            }
        }
        
        public static string ConditionalLogic_EvaluationFailed {
            get {
                return ResourceManager.GetString("ConditionalLogic_EvaluationFailed", resourceCulture);
            }
        }
        
        public static string ConditionalLogic_EvaluationFailedFormat {
            get {
                return ResourceManager.GetString("ConditionalLogic_EvaluationFailedFormat", resourceCulture);
            }
        }
        
        public static string ConditionalLogic_FailedTitle {
            get {
                return ResourceManager.GetString("ConditionalLogic_FailedTitle", resourceCulture);
            }
        }
        
        public static string ConditionalLogic_SetValueFailedFormat {
            get {
                return ResourceManager.GetString("ConditionalLogic_SetValueFailedFormat", resourceCulture);
            }
        }
        
        public static string ConditionalLogic_TraitEvaluationFailedFormat {
            get {
                return ResourceManager.GetString("ConditionalLogic_TraitEvaluationFailedFormat", resourceCulture);
            }
        }
        
        public static string Conditions_ActionRequired {
            get {
                return ResourceManager.GetString("Conditions_ActionRequired", resourceCulture);
            }
        }
        
        public static string Conditions_AddConditionalLogic {
            get {
                return ResourceManager.GetString("Conditions_AddConditionalLogic", resourceCulture);
            }
        }
        
        public static string Conditions_ApplyLogicToExistingRecords {
            get {
                return ResourceManager.GetString("Conditions_ApplyLogicToExistingRecords", resourceCulture);
            }
        }
        
        public static string Conditions_EditConditionalLogic {
            get {
                return ResourceManager.GetString("Conditions_EditConditionalLogic", resourceCulture);
            }
        }
        
        public static string Conditions_FieldRequiredForActions {
            get {
                return ResourceManager.GetString("Conditions_FieldRequiredForActions", resourceCulture);
            }
        }
        
        public static string Conditions_IfConditionRequired {
            get {
                return ResourceManager.GetString("Conditions_IfConditionRequired", resourceCulture);
            }
        }
        
        public static string Conditions_IncompleteActions {
            get {
                return ResourceManager.GetString("Conditions_IncompleteActions", resourceCulture);
            }
        }
        
        public static string Conditions_InvalidActionsTitle {
            get {
                return ResourceManager.GetString("Conditions_InvalidActionsTitle", resourceCulture);
            }
        }
        
        public static string Conditions_InvalidConditionFieldMessage {
            get {
                return ResourceManager.GetString("Conditions_InvalidConditionFieldMessage", resourceCulture);
            }
        }
        
        public static string Conditions_InvalidConditionTitle {
            get {
                return ResourceManager.GetString("Conditions_InvalidConditionTitle", resourceCulture);
            }
        }
        
        public static string Conditions_LogicModifiedTitle {
            get {
                return ResourceManager.GetString("Conditions_LogicModifiedTitle", resourceCulture);
            }
        }
        
        public static string Conditions_NoAction {
            get {
                return ResourceManager.GetString("Conditions_NoAction", resourceCulture);
            }
        }
        
        public static string Conditions_NoActionsTitle {
            get {
                return ResourceManager.GetString("Conditions_NoActionsTitle", resourceCulture);
            }
        }
        
        public static string Conditions_OtherwiseActions {
            get {
                return ResourceManager.GetString("Conditions_OtherwiseActions", resourceCulture);
            }
        }
        
        public static string Conditions_OtherwiseButton {
            get {
                return ResourceManager.GetString("Conditions_OtherwiseButton", resourceCulture);
            }
        }
        
        public static string Conditions_Overview {
            get {
                return ResourceManager.GetString("Conditions_Overview", resourceCulture);
            }
        }
        
        public static string Conditions_ThenActions {
            get {
                return ResourceManager.GetString("Conditions_ThenActions", resourceCulture);
            }
        }
        
        public static string Conditions_ThenButton {
            get {
                return ResourceManager.GetString("Conditions_ThenButton", resourceCulture);
            }
        }
        
        public static string Conditions_UpdatingRecords {
            get {
                return ResourceManager.GetString("Conditions_UpdatingRecords", resourceCulture);
            }
        }
        
        public static string Conditions_UpdatingRecordsProgress {
            get {
                return ResourceManager.GetString("Conditions_UpdatingRecordsProgress", resourceCulture);
            }
        }
        
        public static string Conditions_YesAction {
            get {
                return ResourceManager.GetString("Conditions_YesAction", resourceCulture);
            }
        }
        
        public static string ConfigureAnNtripProfile {
            get {
                return ResourceManager.GetString("ConfigureAnNtripProfile", resourceCulture);
            }
        }
        
        public static string ConfigureThreshold {
            get {
                return ResourceManager.GetString("ConfigureThreshold", resourceCulture);
            }
        }
        
        public static string ConfirmDelete {
            get {
                return ResourceManager.GetString("ConfirmDelete", resourceCulture);
            }
        }
        
        public static string ConfirmDeleteMessageFormat {
            get {
                return ResourceManager.GetString("ConfirmDeleteMessageFormat", resourceCulture);
            }
        }
        
        public static string Connecting {
            get {
                return ResourceManager.GetString("Connecting", resourceCulture);
            }
        }
        
        public static string ConnectingToMessageFormat {
            get {
                return ResourceManager.GetString("ConnectingToMessageFormat", resourceCulture);
            }
        }
        
        public static string ConnectionFailedMessageFormat {
            get {
                return ResourceManager.GetString("ConnectionFailedMessageFormat", resourceCulture);
            }
        }
        
        public static string ContextualRecordTypes_CannotCreateNewRelatedRecord {
            get {
                return ResourceManager.GetString("ContextualRecordTypes_CannotCreateNewRelatedRecord", resourceCulture);
            }
        }
        
        public static string ContextualRecordTypes_NoRelevantRecordTypesFound {
            get {
                return ResourceManager.GetString("ContextualRecordTypes_NoRelevantRecordTypesFound", resourceCulture);
            }
        }
        
        public static string ContextualRecordTypes_TypeDoNotSupportAddingNewRelationships {
            get {
                return ResourceManager.GetString("ContextualRecordTypes_TypeDoNotSupportAddingNewRelationships", resourceCulture);
            }
        }
        
        public static string Continue {
            get {
                return ResourceManager.GetString("Continue", resourceCulture);
            }
        }
        
        public static string CoordinateDisplayFormat {
            get {
                return ResourceManager.GetString("CoordinateDisplayFormat", resourceCulture);
            }
        }
        
        public static string CopyExisting {
            get {
                return ResourceManager.GetString("CopyExisting", resourceCulture);
            }
        }
        
        public static string CorrectionsNotBeingApplied {
            get {
                return ResourceManager.GetString("CorrectionsNotBeingApplied", resourceCulture);
            }
        }
        
        public static string CorrectionSource {
            get {
                return ResourceManager.GetString("CorrectionSource", resourceCulture);
            }
        }
        
        public static string CorrectionSourceChangedMessageFormat {
            get {
                return ResourceManager.GetString("CorrectionSourceChangedMessageFormat", resourceCulture);
            }
        }
        
        public static string Create {
            get {
                return ResourceManager.GetString("Create", resourceCulture);
            }
        }
        
        public static string CreateNew {
            get {
                return ResourceManager.GetString("CreateNew", resourceCulture);
            }
        }
        
        public static string CreateNewImportDescription {
            get {
                return ResourceManager.GetString("CreateNewImportDescription", resourceCulture);
            }
        }
        
        public static string CreateProjectDescription {
            get {
                return ResourceManager.GetString("CreateProjectDescription", resourceCulture);
            }
        }
        
        public static string CurrentLocation {
            get {
                return ResourceManager.GetString("CurrentLocation", resourceCulture);
            }
        }
        
        public static string Customize {
            get {
                return ResourceManager.GetString("Customize", resourceCulture);
            }
        }

        public static string CustomizeExportDescription {
            get {
                return ResourceManager.GetString("CustomizeExportDescription", resourceCulture);
            }
        }

        public static string CustomizeExport {
            get {
                return ResourceManager.GetString("CustomizeExport", resourceCulture);
            }
        }

        public static string SavedExportProfiles {
            get {
                return ResourceManager.GetString("SavedExportProfiles", resourceCulture);
            }
        }

        public static string SavedExportProfilesDescription {
            get {
                return ResourceManager.GetString("SavedExportProfilesDescription", resourceCulture);
            }
        }

        public static string ExportName {
            get {
                return ResourceManager.GetString("ExportName", resourceCulture);
            }
        }

        public static string ExportNamePlaceholder {
            get {
                return ResourceManager.GetString("ExportNamePlaceholder", resourceCulture);
            }
        }

        public static string ExportFormat {
            get {
                return ResourceManager.GetString("ExportFormat", resourceCulture);
            }
        }

        public static string SaveExportProfile {
            get {
                return ResourceManager.GetString("SaveExportProfile", resourceCulture);
            }
        }

        public static string MatchesProjectSuffix {
            get {
                return ResourceManager.GetString("MatchesProjectSuffix", resourceCulture);
            }
        }

        public static string FormatDefaultSuffix {
            get {
                return ResourceManager.GetString("FormatDefaultSuffix", resourceCulture);
            }
        }

        public static string ExportProfileNamePlaceholder {
            get {
                return ResourceManager.GetString("ExportProfileNamePlaceholder", resourceCulture);
            }
        }

        public static string DeleteExportProfile {
            get {
                return ResourceManager.GetString("DeleteExportProfile", resourceCulture);
            }
        }

        public static string Report_ConfirmDeleteProfileMessage {
            get {
                return ResourceManager.GetString("Report_ConfirmDeleteProfileMessage", resourceCulture);
            }
        }

        public static string Report_DeletedProfile {
            get {
                return ResourceManager.GetString("Report_DeletedProfile", resourceCulture);
            }
        }
        
        public static string CustomizeImportDescription {
            get {
                return ResourceManager.GetString("CustomizeImportDescription", resourceCulture);
            }
        }
        
        public static string CustomKeys_KeyTextMustBeLessThan5Characters {
            get {
                return ResourceManager.GetString("CustomKeys_KeyTextMustBeLessThan5Characters", resourceCulture);
            }
        }
        
        public static string CustomKeys_KeyValueCannotBeEmpty {
            get {
                return ResourceManager.GetString("CustomKeys_KeyValueCannotBeEmpty", resourceCulture);
            }
        }
        
        public static string Project_CloudProject {
            get {
                return ResourceManager.GetString("Project_CloudProject", resourceCulture);
            }
        }
        
        public static string Project_CloudSync {
            get {
                return ResourceManager.GetString("Project_CloudSync", resourceCulture);
            }
        }
        
        public static string Project_CompletedDownload {
            get {
                return ResourceManager.GetString("Project_CompletedDownload", resourceCulture);
            }
        }
        
        public static string Project_ConfirmUploadMessage {
            get {
                return ResourceManager.GetString("Project_ConfirmUploadMessage", resourceCulture);
            }
        }
        
        public static string Project_ConfirmUploadToCloud {
            get {
                return ResourceManager.GetString("Project_ConfirmUploadToCloud", resourceCulture);
            }
        }
        
        public static string Project_Created {
            get {
                return ResourceManager.GetString("Project_Created", resourceCulture);
            }
        }
        
        public static string Project_DeleteFailed {
            get {
                return ResourceManager.GetString("Project_DeleteFailed", resourceCulture);
            }
        }
        
        public static string Project_DeleteFailedMessage {
            get {
                return ResourceManager.GetString("Project_DeleteFailedMessage", resourceCulture);
            }
        }
        
        public static string Project_Download {
            get {
                return ResourceManager.GetString("Project_Download", resourceCulture);
            }
        }
        
        public static string Project_DownloadFailed {
            get {
                return ResourceManager.GetString("Project_DownloadFailed", resourceCulture);
            }
        }
        
        public static string Project_DownloadFailedBackupMessage {
            get {
                return ResourceManager.GetString("Project_DownloadFailedBackupMessage", resourceCulture);
            }
        }
        
        public static string Project_DownloadFailedContact {
            get {
                return ResourceManager.GetString("Project_DownloadFailedContact", resourceCulture);
            }
        }
        
        public static string Project_DownloadFailedNetwork {
            get {
                return ResourceManager.GetString("Project_DownloadFailedNetwork", resourceCulture);
            }
        }
        
        public static string Project_DownloadingData {
            get {
                return ResourceManager.GetString("Project_DownloadingData", resourceCulture);
            }
        }
        
        public static string Project_DownloadingRecords {
            get {
                return ResourceManager.GetString("Project_DownloadingRecords", resourceCulture);
            }
        }
        
        public static string Project_DownloadingTemplate {
            get {
                return ResourceManager.GetString("Project_DownloadingTemplate", resourceCulture);
            }
        }
        
        public static string Project_DownloadPrompt {
            get {
                return ResourceManager.GetString("Project_DownloadPrompt", resourceCulture);
            }
        }
        
        public static string Project_DownloadRecordsMessage {
            get {
                return ResourceManager.GetString("Project_DownloadRecordsMessage", resourceCulture);
            }
        }
        
        public static string Project_EditProject {
            get {
                return ResourceManager.GetString("Project_EditProject", resourceCulture);
            }
        }
        
        public static string Project_FailedToActivate {
            get {
                return ResourceManager.GetString("Project_FailedToActivate", resourceCulture);
            }
        }
        
        public static string Project_FailedToCreateCloudProject {
            get {
                return ResourceManager.GetString("Project_FailedToCreateCloudProject", resourceCulture);
            }
        }
        
        public static string Project_FailedToDetermineStatus {
            get {
                return ResourceManager.GetString("Project_FailedToDetermineStatus", resourceCulture);
            }
        }
        
        public static string Project_FailedToFindLicense {
            get {
                return ResourceManager.GetString("Project_FailedToFindLicense", resourceCulture);
            }
        }
        
        public static string Project_FailedToOpenMessage {
            get {
                return ResourceManager.GetString("Project_FailedToOpenMessage", resourceCulture);
            }
        }
        
        public static string Project_FailedToOpenProject {
            get {
                return ResourceManager.GetString("Project_FailedToOpenProject", resourceCulture);
            }
        }
        
        public static string Project_FailedToPushCloud {
            get {
                return ResourceManager.GetString("Project_FailedToPushCloud", resourceCulture);
            }
        }
        
        public static string Project_FailedToSyncProject {
            get {
                return ResourceManager.GetString("Project_FailedToSyncProject", resourceCulture);
            }
        }
        
        public static string Project_FinishSync {
            get {
                return ResourceManager.GetString("Project_FinishSync", resourceCulture);
            }
        }
        
        public static string Project_Import {
            get {
                return ResourceManager.GetString("Project_Import", resourceCulture);
            }
        }
        
        public static string Project_IncompatibleCloud {
            get {
                return ResourceManager.GetString("Project_IncompatibleCloud", resourceCulture);
            }
        }
        
        public static string Project_LicenseNotFound {
            get {
                return ResourceManager.GetString("Project_LicenseNotFound", resourceCulture);
            }
        }
        
        public static string Project_LicenseRequiredDownload {
            get {
                return ResourceManager.GetString("Project_LicenseRequiredDownload", resourceCulture);
            }
        }
        
        public static string Project_ManageAccess {
            get {
                return ResourceManager.GetString("Project_ManageAccess", resourceCulture);
            }
        }
        
        public static string Project_ManageAccessNoLicense {
            get {
                return ResourceManager.GetString("Project_ManageAccessNoLicense", resourceCulture);
            }
        }
        
        public static string Project_Move {
            get {
                return ResourceManager.GetString("Project_Move", resourceCulture);
            }
        }
        
        public static string Project_Open {
            get {
                return ResourceManager.GetString("Project_Open", resourceCulture);
            }
        }
        
        public static string Project_OpenProject {
            get {
                return ResourceManager.GetString("Project_OpenProject", resourceCulture);
            }
        }
        
        public static string Project_OpenToSyncState {
            get {
                return ResourceManager.GetString("Project_OpenToSyncState", resourceCulture);
            }
        }
        
        public static string Project_PendingPullCloud {
            get {
                return ResourceManager.GetString("Project_PendingPullCloud", resourceCulture);
            }
        }
        
        public static string Project_PendingUpload {
            get {
                return ResourceManager.GetString("Project_PendingUpload", resourceCulture);
            }
        }
        
        public static string Project_PushToCloud {
            get {
                return ResourceManager.GetString("Project_PushToCloud", resourceCulture);
            }
        }
        
        public static string Project_SaveProject {
            get {
                return ResourceManager.GetString("Project_SaveProject", resourceCulture);
            }
        }
        
        public static string Project_Updated {
            get {
                return ResourceManager.GetString("Project_Updated", resourceCulture);
            }
        }
        
        public static string DateTime_UnsupportedTypeFormat {
            get {
                return ResourceManager.GetString("DateTime_UnsupportedTypeFormat", resourceCulture);
            }
        }
        
        public static string DateTime_UnsupportedTypeTitle {
            get {
                return ResourceManager.GetString("DateTime_UnsupportedTypeTitle", resourceCulture);
            }
        }
        
        public static string DefaultMapLayer_FailedToDeleteFile {
            get {
                return ResourceManager.GetString("DefaultMapLayer_FailedToDeleteFile", resourceCulture);
            }
        }
        
        public static string DefaultMapLayer_FeatureNotAvailableMobile {
            get {
                return ResourceManager.GetString("DefaultMapLayer_FeatureNotAvailableMobile", resourceCulture);
            }
        }
        
        public static string DefaultMapLayer_MissingGeoMetadataMessage {
            get {
                return ResourceManager.GetString("DefaultMapLayer_MissingGeoMetadataMessage", resourceCulture);
            }
        }
        
        public static string DefaultMapLayer_UnsupportedMbTileFormatMessage {
            get {
                return ResourceManager.GetString("DefaultMapLayer_UnsupportedMbTileFormatMessage", resourceCulture);
            }
        }
        
        public static string DefaultMapLayer_VectorConvertNotAvailableMobile {
            get {
                return ResourceManager.GetString("DefaultMapLayer_VectorConvertNotAvailableMobile", resourceCulture);
            }
        }
        
        public static string DefaultValue {
            get {
                return ResourceManager.GetString("DefaultValue", resourceCulture);
            }
        }
        
        public static string DefaultValueStrategyNoneDescription {
            get {
                return ResourceManager.GetString("DefaultValueStrategyNoneDescription", resourceCulture);
            }
        }
        
        public static string DefaultValueStrategyPredefinedDescription {
            get {
                return ResourceManager.GetString("DefaultValueStrategyPredefinedDescription", resourceCulture);
            }
        }
        
        public static string DefaultValueStrategyPreviewLastDescription {
            get {
                return ResourceManager.GetString("DefaultValueStrategyPreviewLastDescription", resourceCulture);
            }
        }
    }
}
