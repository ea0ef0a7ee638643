namespace Galsanex.Properties {
    public partial class StringResources {
        
        public static string DefaultValueStrategyRecentDescription {
            get {
                return ResourceManager.GetString("DefaultValueStrategyRecentDescription", resourceCulture);
            }
        }
        
        public static string DefaultValueStrategyRetainedDescription {
            get {
                return ResourceManager.GetString("DefaultValueStrategyRetainedDescription", resourceCulture);
            }
        }
        
        public static string Delete {
            get {
                return ResourceManager.GetString("Delete", resourceCulture);
            }
        }
        
        public static string DeleteAll {
            get {
                return ResourceManager.GetString("DeleteAll", resourceCulture);
            }
        }
        
        public static string Deny {
            get {
                return ResourceManager.GetString("Deny", resourceCulture);
            }
        }
        
        public static string DeselectAll {
            get {
                return ResourceManager.GetString("DeselectAll", resourceCulture);
            }
        }
        
        public static string Details {
            get {
                return ResourceManager.GetString("Details", resourceCulture);
            }
        }
        
        public static string Disconnecting {
            get {
                return ResourceManager.GetString("Disconnecting", resourceCulture);
            }
        }
        
        public static string Dismiss {
            get {
                return ResourceManager.GetString("Dismiss", resourceCulture);
            }
        }
        
        public static string DontSave {
            get {
                return ResourceManager.GetString("DontSave", resourceCulture);
            }
        }
        
        public static string Downloading {
            get {
                return ResourceManager.GetString("Downloading", resourceCulture);
            }
        }
        
        public static string DxfExport_CreatingAndWritingFile {
            get {
                return ResourceManager.GetString("DxfExport_CreatingAndWritingFile", resourceCulture);
            }
        }
        
        public static string DxfExport_ExportingCadFile {
            get {
                return ResourceManager.GetString("DxfExport_ExportingCadFile", resourceCulture);
            }
        }
        
        public static string DxfExport_Failed {
            get {
                return ResourceManager.GetString("DxfExport_Failed", resourceCulture);
            }
        }
        
        public static string DxfExport_GeographicCoordinateWarning {
            get {
                return ResourceManager.GetString("DxfExport_GeographicCoordinateWarning", resourceCulture);
            }
        }
        
        public static string DxfExport_GeometryDataRequired {
            get {
                return ResourceManager.GetString("DxfExport_GeometryDataRequired", resourceCulture);
            }
        }
        
        public static string DxfExport_RecordCountExceedsLimit {
            get {
                return ResourceManager.GetString("DxfExport_RecordCountExceedsLimit", resourceCulture);
            }
        }
        
        public static string DxfExport_SpecifyCrsAdvanced {
            get {
                return ResourceManager.GetString("DxfExport_SpecifyCrsAdvanced", resourceCulture);
            }
        }
        
        public static string DxfExport_Title {
            get {
                return ResourceManager.GetString("DxfExport_Title", resourceCulture);
            }
        }
        
        public static string DxfExport_YesRecommended {
            get {
                return ResourceManager.GetString("DxfExport_YesRecommended", resourceCulture);
            }
        }
        
        public static string Easting {
            get {
                return ResourceManager.GetString("Easting", resourceCulture);
            }
        }
        
        public static string Edit {
            get {
                return ResourceManager.GetString("Edit", resourceCulture);
            }
        }
        
        public static string EditFormat {
            get {
                return ResourceManager.GetString("EditFormat", resourceCulture);
            }
        }
        
        public static string EditNtrip_CoordinateSystemHelp {
            get {
                return ResourceManager.GetString("EditNtrip_CoordinateSystemHelp", resourceCulture);
            }
        }
        
        public static string EditNtrip_DownloadMountPointsError {
            get {
                return ResourceManager.GetString("EditNtrip_DownloadMountPointsError", resourceCulture);
            }
        }
        
        public static string EditNtrip_InvalidCasterAddressValidation {
            get {
                return ResourceManager.GetString("EditNtrip_InvalidCasterAddressValidation", resourceCulture);
            }
        }
        
        public static string EditNtrip_InvalidCasterPort {
            get {
                return ResourceManager.GetString("EditNtrip_InvalidCasterPort", resourceCulture);
            }
        }
        
        public static string EditNtrip_InvalidConfigurationError {
            get {
                return ResourceManager.GetString("EditNtrip_InvalidConfigurationError", resourceCulture);
            }
        }
        
        public static string EditNtrip_InvalidCoordinateSystemWarning {
            get {
                return ResourceManager.GetString("EditNtrip_InvalidCoordinateSystemWarning", resourceCulture);
            }
        }
        
        public static string EditNtrip_MountPointRequiredValidation {
            get {
                return ResourceManager.GetString("EditNtrip_MountPointRequiredValidation", resourceCulture);
            }
        }
        
        public static string EditNtrip_NewProfileTitle {
            get {
                return ResourceManager.GetString("EditNtrip_NewProfileTitle", resourceCulture);
            }
        }
        
        public static string EditNtrip_NoTransformationLabel {
            get {
                return ResourceManager.GetString("EditNtrip_NoTransformationLabel", resourceCulture);
            }
        }
        
        public static string EditNtrip_PortValidation {
            get {
                return ResourceManager.GetString("EditNtrip_PortValidation", resourceCulture);
            }
        }
        
        public static string EditNtrip_ProfileNameExistsValidation {
            get {
                return ResourceManager.GetString("EditNtrip_ProfileNameExistsValidation", resourceCulture);
            }
        }
        
        public static string EditNtrip_ProfileNameRequiredValidation {
            get {
                return ResourceManager.GetString("EditNtrip_ProfileNameRequiredValidation", resourceCulture);
            }
        }
        
        public static string EditNtrip_SaveButton {
            get {
                return ResourceManager.GetString("EditNtrip_SaveButton", resourceCulture);
            }
        }
        
        public static string EditNtrip_SaveChangesButton {
            get {
                return ResourceManager.GetString("EditNtrip_SaveChangesButton", resourceCulture);
            }
        }
        
        public static string EditNtrip_SelectOtherLabel {
            get {
                return ResourceManager.GetString("EditNtrip_SelectOtherLabel", resourceCulture);
            }
        }
        
        public static string EditNtrip_UnsavedChangesPrompt {
            get {
                return ResourceManager.GetString("EditNtrip_UnsavedChangesPrompt", resourceCulture);
            }
        }
        
        public static string EditNtrip_WGS84DefaultLabel {
            get {
                return ResourceManager.GetString("EditNtrip_WGS84DefaultLabel", resourceCulture);
            }
        }
        
        public static string EditRecord_ActiveLicenseRequired {
            get {
                return ResourceManager.GetString("EditRecord_ActiveLicenseRequired", resourceCulture);
            }
        }
        
        public static string EditRecord_AddName {
            get {
                return ResourceManager.GetString("EditRecord_AddName", resourceCulture);
            }
        }
        
        public static string EditRecord_BulkAddHeader {
            get {
                return ResourceManager.GetString("EditRecord_BulkAddHeader", resourceCulture);
            }
        }
        
        public static string EditRecord_Complete {
            get {
                return ResourceManager.GetString("EditRecord_Complete", resourceCulture);
            }
        }
        
        public static string EditRecord_CompletedTask {
            get {
                return ResourceManager.GetString("EditRecord_CompletedTask", resourceCulture);
            }
        }
        
        public static string EditRecord_CompleteTaskQuestion {
            get {
                return ResourceManager.GetString("EditRecord_CompleteTaskQuestion", resourceCulture);
            }
        }
        
        public static string EditRecord_ConfirmSave {
            get {
                return ResourceManager.GetString("EditRecord_ConfirmSave", resourceCulture);
            }
        }
        
        public static string EditRecord_CouldNotLoadField {
            get {
                return ResourceManager.GetString("EditRecord_CouldNotLoadField", resourceCulture);
            }
        }
        
        public static string EditRecord_DontComplete {
            get {
                return ResourceManager.GetString("EditRecord_DontComplete", resourceCulture);
            }
        }
        
        public static string EditRecord_FailedBulkAddMatch {
            get {
                return ResourceManager.GetString("EditRecord_FailedBulkAddMatch", resourceCulture);
            }
        }
        
        public static string EditRecord_FailedToDeleteRecord {
            get {
                return ResourceManager.GetString("EditRecord_FailedToDeleteRecord", resourceCulture);
            }
        }
        
        public static string EditRecord_FailedToLoadTab {
            get {
                return ResourceManager.GetString("EditRecord_FailedToLoadTab", resourceCulture);
            }
        }
        
        public static string EditRecord_FailedToSave {
            get {
                return ResourceManager.GetString("EditRecord_FailedToSave", resourceCulture);
            }
        }
        
        public static string EditRecord_FieldFailedToLoad {
            get {
                return ResourceManager.GetString("EditRecord_FieldFailedToLoad", resourceCulture);
            }
        }
        
        public static string EditRecord_LoadFailed {
            get {
                return ResourceManager.GetString("EditRecord_LoadFailed", resourceCulture);
            }
        }
        
        public static string EditRecord_LoadingForm {
            get {
                return ResourceManager.GetString("EditRecord_LoadingForm", resourceCulture);
            }
        }
        
        public static string EditRecord_MarkTaskCompletedPrompt {
            get {
                return ResourceManager.GetString("EditRecord_MarkTaskCompletedPrompt", resourceCulture);
            }
        }
        
        public static string EditRecord_NewName {
            get {
                return ResourceManager.GetString("EditRecord_NewName", resourceCulture);
            }
        }
        
        public static string EditRecord_NoLicenseFound {
            get {
                return ResourceManager.GetString("EditRecord_NoLicenseFound", resourceCulture);
            }
        }
        
        public static string EditRecord_NoWritePermission {
            get {
                return ResourceManager.GetString("EditRecord_NoWritePermission", resourceCulture);
            }
        }
        
        public static string EditRecord_Ok {
            get {
                return ResourceManager.GetString("EditRecord_Ok", resourceCulture);
            }
        }
        
        public static string EditRecord_RecordNotFound {
            get {
                return ResourceManager.GetString("EditRecord_RecordNotFound", resourceCulture);
            }
        }
        
        public static string EditRecord_RequiredFieldFailedToLoad {
            get {
                return ResourceManager.GetString("EditRecord_RequiredFieldFailedToLoad", resourceCulture);
            }
        }
        
        public static string EditRecord_SaveCompletedPrompt {
            get {
                return ResourceManager.GetString("EditRecord_SaveCompletedPrompt", resourceCulture);
            }
        }
        
        public static string EditRecord_SaveQuestion {
            get {
                return ResourceManager.GetString("EditRecord_SaveQuestion", resourceCulture);
            }
        }
        
        public static string EditRecord_UnableToSaveField {
            get {
                return ResourceManager.GetString("EditRecord_UnableToSaveField", resourceCulture);
            }
        }
        
        public static string EditRecord_WantToSavePrompt {
            get {
                return ResourceManager.GetString("EditRecord_WantToSavePrompt", resourceCulture);
            }
        }
        
        public static string EditRecordType_CannotEditGroupLabels {
            get {
                return ResourceManager.GetString("EditRecordType_CannotEditGroupLabels", resourceCulture);
            }
        }
        
        public static string EditRecordType_ClickToEdit {
            get {
                return ResourceManager.GetString("EditRecordType_ClickToEdit", resourceCulture);
            }
        }
        
        public static string EditRecordType_ClickToEditFields {
            get {
                return ResourceManager.GetString("EditRecordType_ClickToEditFields", resourceCulture);
            }
        }
        
        public static string EditRecordType_ConfirmDeletePrompt {
            get {
                return ResourceManager.GetString("EditRecordType_ConfirmDeletePrompt", resourceCulture);
            }
        }
        
        public static string EditRecordType_ConfirmDeletion {
            get {
                return ResourceManager.GetString("EditRecordType_ConfirmDeletion", resourceCulture);
            }
        }
        
        public static string EditRecordType_DeleteAllData {
            get {
                return ResourceManager.GetString("EditRecordType_DeleteAllData", resourceCulture);
            }
        }
        
        public static string EditRecordType_DeleteData {
            get {
                return ResourceManager.GetString("EditRecordType_DeleteData", resourceCulture);
            }
        }
        
        public static string EditRecordType_DeleteGroupPrompt {
            get {
                return ResourceManager.GetString("EditRecordType_DeleteGroupPrompt", resourceCulture);
            }
        }
        
        public static string EditRecordType_DeleteRecordGroup {
            get {
                return ResourceManager.GetString("EditRecordType_DeleteRecordGroup", resourceCulture);
            }
        }
        
        public static string EditRecordType_Deleting {
            get {
                return ResourceManager.GetString("EditRecordType_Deleting", resourceCulture);
            }
        }
        
        public static string EditRecordType_EditTitle {
            get {
                return ResourceManager.GetString("EditRecordType_EditTitle", resourceCulture);
            }
        }
        
        public static string EditRecordType_ExternalRelationshipsExist {
            get {
                return ResourceManager.GetString("EditRecordType_ExternalRelationshipsExist", resourceCulture);
            }
        }
        
        public static string EditRecordType_ExternalRelationshipsPrompt {
            get {
                return ResourceManager.GetString("EditRecordType_ExternalRelationshipsPrompt", resourceCulture);
            }
        }
        
        public static string EditRecordType_FailedToDelete {
            get {
                return ResourceManager.GetString("EditRecordType_FailedToDelete", resourceCulture);
            }
        }
        
        public static string EditRecordType_FailedToLoadScreen {
            get {
                return ResourceManager.GetString("EditRecordType_FailedToLoadScreen", resourceCulture);
            }
        }
        
        public static string EditRecordType_HasExistingRecordsPrompt {
            get {
                return ResourceManager.GetString("EditRecordType_HasExistingRecordsPrompt", resourceCulture);
            }
        }
        
        public static string EditRecordType_KeepExistingLabels {
            get {
                return ResourceManager.GetString("EditRecordType_KeepExistingLabels", resourceCulture);
            }
        }
        
        public static string EditRecordType_LabelChangedPrompt {
            get {
                return ResourceManager.GetString("EditRecordType_LabelChangedPrompt", resourceCulture);
            }
        }
        
        public static string EditRecordType_LabelChangedTitle {
            get {
                return ResourceManager.GetString("EditRecordType_LabelChangedTitle", resourceCulture);
            }
        }
        
        public static string EditRecordType_NoPermissionSubsections {
            get {
                return ResourceManager.GetString("EditRecordType_NoPermissionSubsections", resourceCulture);
            }
        }
        
        public static string EditRecordType_NoTemplatePermission {
            get {
                return ResourceManager.GetString("EditRecordType_NoTemplatePermission", resourceCulture);
            }
        }
        
        public static string EditRecordType_NotSupported {
            get {
                return ResourceManager.GetString("EditRecordType_NotSupported", resourceCulture);
            }
        }
        
        public static string EditRecordType_RelabelRecords {
            get {
                return ResourceManager.GetString("EditRecordType_RelabelRecords", resourceCulture);
            }
        }
        
        public static string EditRecordType_RenamingCount {
            get {
                return ResourceManager.GetString("EditRecordType_RenamingCount", resourceCulture);
            }
        }
        
        public static string EditRecordType_RenamingProgress {
            get {
                return ResourceManager.GetString("EditRecordType_RenamingProgress", resourceCulture);
            }
        }
        
        public static string EditRecordType_RenamingRecords {
            get {
                return ResourceManager.GetString("EditRecordType_RenamingRecords", resourceCulture);
            }
        }
        
        public static string EditRecordType_Title {
            get {
                return ResourceManager.GetString("EditRecordType_Title", resourceCulture);
            }
        }
        
        public static string EditStyle_ChangeAll {
            get {
                return ResourceManager.GetString("EditStyle_ChangeAll", resourceCulture);
            }
        }
        
        public static string EditStyle_ChangeDefaultOnly {
            get {
                return ResourceManager.GetString("EditStyle_ChangeDefaultOnly", resourceCulture);
            }
        }
        
        public static string EditStyle_IconDescription {
            get {
                return ResourceManager.GetString("EditStyle_IconDescription", resourceCulture);
            }
        }
        
        public static string EditStyle_OverwriteBodyFormat {
            get {
                return ResourceManager.GetString("EditStyle_OverwriteBodyFormat", resourceCulture);
            }
        }
        
        public static string EditStyle_OverwriteTitle {
            get {
                return ResourceManager.GetString("EditStyle_OverwriteTitle", resourceCulture);
            }
        }
        
        public static string EditStyle_ShapeDescription {
            get {
                return ResourceManager.GetString("EditStyle_ShapeDescription", resourceCulture);
            }
        }
        
        public static string EditTemplateDetails_EditTemplateHeader {
            get {
                return ResourceManager.GetString("EditTemplateDetails_EditTemplateHeader", resourceCulture);
            }
        }
        
        public static string EditTemplateDetails_NewTemplate {
            get {
                return ResourceManager.GetString("EditTemplateDetails_NewTemplate", resourceCulture);
            }
        }
        
        public static string EditTemplateDetails_NoWorkflowRecordTypesFoundMessage {
            get {
                return ResourceManager.GetString("EditTemplateDetails_NoWorkflowRecordTypesFoundMessage", resourceCulture);
            }
        }
        
        public static string EditTemplateDetails_NoWorkflowRecordTypesFoundTitle {
            get {
                return ResourceManager.GetString("EditTemplateDetails_NoWorkflowRecordTypesFoundTitle", resourceCulture);
            }
        }
        
        public static string EditTemplateDetails_OverwriteTemplateMessage {
            get {
                return ResourceManager.GetString("EditTemplateDetails_OverwriteTemplateMessage", resourceCulture);
            }
        }
        
        public static string EditTemplateDetails_OverwriteTemplateTitle {
            get {
                return ResourceManager.GetString("EditTemplateDetails_OverwriteTemplateTitle", resourceCulture);
            }
        }
        
        public static string EditTrait_ApplyToAll {
            get {
                return ResourceManager.GetString("EditTrait_ApplyToAll", resourceCulture);
            }
        }
        
        public static string EditTrait_MultipleRecordTypesCaptionFormat {
            get {
                return ResourceManager.GetString("EditTrait_MultipleRecordTypesCaptionFormat", resourceCulture);
            }
        }
        
        public static string EditTrait_MultipleRecordTypesMessageFormat {
            get {
                return ResourceManager.GetString("EditTrait_MultipleRecordTypesMessageFormat", resourceCulture);
            }
        }
        
        public static string EditTrait_OnlyOnFormat {
            get {
                return ResourceManager.GetString("EditTrait_OnlyOnFormat", resourceCulture);
            }
        }
        
        public static string EnableLocationServicesInSettingsMessage {
            get {
                return ResourceManager.GetString("EnableLocationServicesInSettingsMessage", resourceCulture);
            }
        }
        
        public static string EnforceExternalLocations_GenericExternalGpsName {
            get {
                return ResourceManager.GetString("EnforceExternalLocations_GenericExternalGpsName", resourceCulture);
            }
        }
        
        public static string EnforceExternalLocationsCaption {
            get {
                return ResourceManager.GetString("EnforceExternalLocationsCaption", resourceCulture);
            }
        }
        
        public static string EnforceExternalLocationsDetails {
            get {
                return ResourceManager.GetString("EnforceExternalLocationsDetails", resourceCulture);
            }
        }
        
        public static string EnforceExternalLocationsSettingCaption {
            get {
                return ResourceManager.GetString("EnforceExternalLocationsSettingCaption", resourceCulture);
            }
        }
        
        public static string EnforceExternalLocationsSettingDescription {
            get {
                return ResourceManager.GetString("EnforceExternalLocationsSettingDescription", resourceCulture);
            }
        }
        
        public static string EnforceLocationAccuracy {
            get {
                return ResourceManager.GetString("EnforceLocationAccuracy", resourceCulture);
            }
        }
        
        public static string EnforcingExternalLocations {
            get {
                return ResourceManager.GetString("EnforcingExternalLocations", resourceCulture);
            }
        }
        
        public static string EnterALatitude {
            get {
                return ResourceManager.GetString("EnterALatitude", resourceCulture);
            }
        }
        
        public static string EnterALongitude {
            get {
                return ResourceManager.GetString("EnterALongitude", resourceCulture);
            }
        }
        
        public static string Error {
            get {
                return ResourceManager.GetString("Error", resourceCulture);
            }
        }
        
        public static string Export {
            get {
                return ResourceManager.GetString("Export", resourceCulture);
            }
        }
        
        public static string Export_AllAttachmentsDownloaded {
            get {
                return ResourceManager.GetString("Export_AllAttachmentsDownloaded", resourceCulture);
            }
        }
        
        public static string Export_Cancelled {
            get {
                return ResourceManager.GetString("Export_Cancelled", resourceCulture);
            }
        }
        
        public static string Export_CompletedSuccessfully {
            get {
                return ResourceManager.GetString("Export_CompletedSuccessfully", resourceCulture);
            }
        }
        
        public static string Export_CopyingDatabase {
            get {
                return ResourceManager.GetString("Export_CopyingDatabase", resourceCulture);
            }
        }
        
        public static string Export_DownloadingAttachments {
            get {
                return ResourceManager.GetString("Export_DownloadingAttachments", resourceCulture);
            }
        }
        
        public static string Export_ExportingData {
            get {
                return ResourceManager.GetString("Export_ExportingData", resourceCulture);
            }
        }
        
        public static string Export_ExportingGeopackage {
            get {
                return ResourceManager.GetString("Export_ExportingGeopackage", resourceCulture);
            }
        }
        
        public static string Export_ExportingTemplate {
            get {
                return ResourceManager.GetString("Export_ExportingTemplate", resourceCulture);
            }
        }
        
        public static string Export_ExportTemplate {
            get {
                return ResourceManager.GetString("Export_ExportTemplate", resourceCulture);
            }
        }
        
        public static string Export_Failed {
            get {
                return ResourceManager.GetString("Export_Failed", resourceCulture);
            }
        }
        
        public static string Export_FailedGeopackage {
            get {
                return ResourceManager.GetString("Export_FailedGeopackage", resourceCulture);
            }
        }
        
        public static string Export_FailedToDownloadAttachment {
            get {
                return ResourceManager.GetString("Export_FailedToDownloadAttachment", resourceCulture);
            }
        }
        
        public static string Export_FailedToDownloadAttachments {
            get {
                return ResourceManager.GetString("Export_FailedToDownloadAttachments", resourceCulture);
            }
        }
        
        public static string Export_FailedToExportDatabase {
            get {
                return ResourceManager.GetString("Export_FailedToExportDatabase", resourceCulture);
            }
        }
        
        public static string Export_FailedToExportProject {
            get {
                return ResourceManager.GetString("Export_FailedToExportProject", resourceCulture);
            }
        }
        
        public static string Export_IncompleteData {
            get {
                return ResourceManager.GetString("Export_IncompleteData", resourceCulture);
            }
        }
        
        public static string Export_MissingAttachmentMessage {
            get {
                return ResourceManager.GetString("Export_MissingAttachmentMessage", resourceCulture);
            }
        }
        
        public static string Export_MissingAttachments {
            get {
                return ResourceManager.GetString("Export_MissingAttachments", resourceCulture);
            }
        }
        
        public static string Export_MissingAttachmentsMessage {
            get {
                return ResourceManager.GetString("Export_MissingAttachmentsMessage", resourceCulture);
            }
        }
        
        public static string Export_NoDatabaseFound {
            get {
                return ResourceManager.GetString("Export_NoDatabaseFound", resourceCulture);
            }
        }
        
        public static string ExportCoordinateFormat {
            get {
                return ResourceManager.GetString("ExportCoordinateFormat", resourceCulture);
            }
        }
        
        public static string ExportCoordinateFormatDescription {
            get {
                return ResourceManager.GetString("ExportCoordinateFormatDescription", resourceCulture);
            }
        }
        
        public static string ExportCoordinateSystem {
            get {
                return ResourceManager.GetString("ExportCoordinateSystem", resourceCulture);
            }
        }
        
        public static string ExportCoordinateSystemDescription {
            get {
                return ResourceManager.GetString("ExportCoordinateSystemDescription", resourceCulture);
            }
        }
        
        public static string License_DifferentAccountTitle {
            get {
                return ResourceManager.GetString("License_DifferentAccountTitle", resourceCulture);
            }
        }
        
        public static string License_DifferentAccountMessage {
            get {
                return ResourceManager.GetString("License_DifferentAccountMessage", resourceCulture);
            }
        }
        
        public static string License_FailedToActivate {
            get {
                return ResourceManager.GetString("License_FailedToActivate", resourceCulture);
            }
        }
        
        public static string License_FailedToActivateReLogin {
            get {
                return ResourceManager.GetString("License_FailedToActivateReLogin", resourceCulture);
            }
        }
        
        public static string FieldType_AttachmentDescription {
            get {
                return ResourceManager.GetString("FieldType_AttachmentDescription", resourceCulture);
            }
        }
        
        public static string FieldType_CheckListDescription {
            get {
                return ResourceManager.GetString("FieldType_CheckListDescription", resourceCulture);
            }
        }
        
        public static string FieldType_DateDescription {
            get {
                return ResourceManager.GetString("FieldType_DateDescription", resourceCulture);
            }
        }
        
        public static string FieldType_DateTimeDescription {
            get {
                return ResourceManager.GetString("FieldType_DateTimeDescription", resourceCulture);
            }
        }
        
        public static string FieldType_DecimalDescription {
            get {
                return ResourceManager.GetString("FieldType_DecimalDescription", resourceCulture);
            }
        }
        
        public static string FieldType_GeoAreaDescription {
            get {
                return ResourceManager.GetString("FieldType_GeoAreaDescription", resourceCulture);
            }
        }
        
        public static string FieldType_GeoDistanceDescription {
            get {
                return ResourceManager.GetString("FieldType_GeoDistanceDescription", resourceCulture);
            }
        }
        
        public static string FieldType_GeoPointDescription {
            get {
                return ResourceManager.GetString("FieldType_GeoPointDescription", resourceCulture);
            }
        }
        
        public static string FieldType_IntegerDescription {
            get {
                return ResourceManager.GetString("FieldType_IntegerDescription", resourceCulture);
            }
        }
        
        public static string FieldType_MemoDescription {
            get {
                return ResourceManager.GetString("FieldType_MemoDescription", resourceCulture);
            }
        }
        
        public static string FieldType_MultiDecimalDescription {
            get {
                return ResourceManager.GetString("FieldType_MultiDecimalDescription", resourceCulture);
            }
        }
        
        public static string FieldType_MultiIntegerDescription {
            get {
                return ResourceManager.GetString("FieldType_MultiIntegerDescription", resourceCulture);
            }
        }
        
        public static string FieldType_MultiTextDescription {
            get {
                return ResourceManager.GetString("FieldType_MultiTextDescription", resourceCulture);
            }
        }
        
        public static string FieldType_NumericKeypadDescription {
            get {
                return ResourceManager.GetString("FieldType_NumericKeypadDescription", resourceCulture);
            }
        }
        
        public static string FieldType_PickListDescription {
            get {
                return ResourceManager.GetString("FieldType_PickListDescription", resourceCulture);
            }
        }
        
        public static string FieldType_RelationshipDescription {
            get {
                return ResourceManager.GetString("FieldType_RelationshipDescription", resourceCulture);
            }
        }
        
        public static string FieldType_RelationshipListDescription {
            get {
                return ResourceManager.GetString("FieldType_RelationshipListDescription", resourceCulture);
            }
        }
        
        public static string FieldType_SelectListDescription {
            get {
                return ResourceManager.GetString("FieldType_SelectListDescription", resourceCulture);
            }
        }
        
        public static string FieldType_SequenceNumberDescription {
            get {
                return ResourceManager.GetString("FieldType_SequenceNumberDescription", resourceCulture);
            }
        }
        
        public static string FieldType_TextDescription {
            get {
                return ResourceManager.GetString("FieldType_TextDescription", resourceCulture);
            }
        }
        
        public static string FieldType_ToggleDescription {
            get {
                return ResourceManager.GetString("FieldType_ToggleDescription", resourceCulture);
            }
        }
        
        public static string FileAccessErrorMessageFormat {
            get {
                return ResourceManager.GetString("FileAccessErrorMessageFormat", resourceCulture);
            }
        }
        
        public static string FileExtensionException {
            get {
                return ResourceManager.GetString("FileExtensionException", resourceCulture);
            }
        }
        
        public static string FileMissingErrorMessageFormat {
            get {
                return ResourceManager.GetString("FileMissingErrorMessageFormat", resourceCulture);
            }
        }
        
        public static string FitsMyData {
            get {
                return ResourceManager.GetString("FitsMyData", resourceCulture);
            }
        }
        
        public static string Filter_AllRecordsHidden {
            get {
                return ResourceManager.GetString("Filter_AllRecordsHidden", resourceCulture);
            }
        }
        
        public static string Filter_MaxValue {
            get {
                return ResourceManager.GetString("Filter_MaxValue", resourceCulture);
            }
        }
        
        public static string Filter_MinValue {
            get {
                return ResourceManager.GetString("Filter_MinValue", resourceCulture);
            }
        }
        
        public static string Filtering_DeleteTitle {
            get {
                return ResourceManager.GetString("Filtering_DeleteTitle", resourceCulture);
            }
        }
        
        public static string Filtering_EditReportTemplateName {
            get {
                return ResourceManager.GetString("Filtering_EditReportTemplateName", resourceCulture);
            }
        }
        
        public static string Filtering_FieldFilters {
            get {
                return ResourceManager.GetString("Filtering_FieldFilters", resourceCulture);
            }
        }
        
        public static string Filtering_FilterRecordType {
            get {
                return ResourceManager.GetString("Filtering_FilterRecordType", resourceCulture);
            }
        }
        
        public static string Filtering_InvalidConfigMessage {
            get {
                return ResourceManager.GetString("Filtering_InvalidConfigMessage", resourceCulture);
            }
        }
        
        public static string Filtering_InvalidSettingsTitle {
            get {
                return ResourceManager.GetString("Filtering_InvalidSettingsTitle", resourceCulture);
            }
        }
        
        public static string Filtering_OverwriteExistingMessage {
            get {
                return ResourceManager.GetString("Filtering_OverwriteExistingMessage", resourceCulture);
            }
        }
        
        public static string Filtering_OverwriteTitle {
            get {
                return ResourceManager.GetString("Filtering_OverwriteTitle", resourceCulture);
            }
        }
        
        public static string Filtering_RefreshFailedTitle {
            get {
                return ResourceManager.GetString("Filtering_RefreshFailedTitle", resourceCulture);
            }
        }
        
        public static string Filtering_ReloadFailedMessage {
            get {
                return ResourceManager.GetString("Filtering_ReloadFailedMessage", resourceCulture);
            }
        }
        
        public static string Filtering_RenameFailedMessage {
            get {
                return ResourceManager.GetString("Filtering_RenameFailedMessage", resourceCulture);
            }
        }
        
        public static string Filtering_SaveFilter {
            get {
                return ResourceManager.GetString("Filtering_SaveFilter", resourceCulture);
            }
        }
        
        public static string Filtering_Saving {
            get {
                return ResourceManager.GetString("Filtering_Saving", resourceCulture);
            }
        }
        
        public static string Filtering_UnsupportedValueType {
            get {
                return ResourceManager.GetString("Filtering_UnsupportedValueType", resourceCulture);
            }
        }
        
        public static string Filtering_UnsupportedValueTypeTitle {
            get {
                return ResourceManager.GetString("Filtering_UnsupportedValueTypeTitle", resourceCulture);
            }
        }
        
        public static string FixQuality {
            get {
                return ResourceManager.GetString("FixQuality", resourceCulture);
            }
        }
        
        public static string Format {
            get {
                return ResourceManager.GetString("Format", resourceCulture);
            }
        }
        
        public static string GcpApplyingGeoreference {
            get {
                return ResourceManager.GetString("GcpApplyingGeoreference", resourceCulture);
            }
        }
        
        public static string GcpAddPoint {
            get {
                return ResourceManager.GetString("GcpAddPoint", resourceCulture);
            }
        }
        
        public static string GcpChange {
            get {
                return ResourceManager.GetString("GcpChange", resourceCulture);
            }
        }
        
        public static string GcpConfirmNextMap {
            get {
                return ResourceManager.GetString("GcpConfirmNextMap", resourceCulture);
            }
        }
        
        public static string GcpConfirmPoint {
            get {
                return ResourceManager.GetString("GcpConfirmPoint", resourceCulture);
            }
        }
        
        public static string GcpFitLooksGood {
            get {
                return ResourceManager.GetString("GcpFitLooksGood", resourceCulture);
            }
        }
        
        public static string GcpFitNeedsWork {
            get {
                return ResourceManager.GetString("GcpFitNeedsWork", resourceCulture);
            }
        }
        
        public static string GcpFitPoor {
            get {
                return ResourceManager.GetString("GcpFitPoor", resourceCulture);
            }
        }
        
        public static string GcpHoldSteady {
            get {
                return ResourceManager.GetString("GcpHoldSteady", resourceCulture);
            }
        }
    }
}
