namespace Galsanex.Properties;



    public partial class StringResources {

        public static string ProjectUserRoles_NoManagePermission {
            get {
                return ResourceManager.GetString("ProjectUserRoles_NoManagePermission", resourceCulture);
            }
        }

        public static string ProjectUserRoles_ProjectAdminRequired {
            get {
                return ResourceManager.GetString("ProjectUserRoles_ProjectAdminRequired", resourceCulture);
            }
        }

        public static string ProjectUserRoles_ProjectCleanUp {
            get {
                return ResourceManager.GetString("ProjectUserRoles_ProjectCleanUp", resourceCulture);
            }
        }

        public static string ProjectUserRoles_ProjectShared {
            get {
                return ResourceManager.GetString("ProjectUserRoles_ProjectShared", resourceCulture);
            }
        }

        public static string ProjectUserRoles_RemovedSelfFromProject {
            get {
                return ResourceManager.GetString("ProjectUserRoles_RemovedSelfFromProject", resourceCulture);
            }
        }

        public static string ProjectUserRoles_RevokeAccess {
            get {
                return ResourceManager.GetString("ProjectUserRoles_RevokeAccess", resourceCulture);
            }
        }

        public static string ProjectUserRoles_RevokeUserAccess {
            get {
                return ResourceManager.GetString("ProjectUserRoles_RevokeUserAccess", resourceCulture);
            }
        }

        public static string ProjectUserRoles_SuccessfullyUpdated {
            get {
                return ResourceManager.GetString("ProjectUserRoles_SuccessfullyUpdated", resourceCulture);
            }
        }

        public static string ProjectUserRoles_UpdatingPermissions {
            get {
                return ResourceManager.GetString("ProjectUserRoles_UpdatingPermissions", resourceCulture);
            }
        }

        public static string ProjectUserRoles_VerifyingAccess {
            get {
                return ResourceManager.GetString("ProjectUserRoles_VerifyingAccess", resourceCulture);
            }
        }
        public static string QuickImport {
            get {
                return ResourceManager.GetString("QuickImport", resourceCulture);
            }
        }

        public static string QuickImportDescription {
            get {
                return ResourceManager.GetString("QuickImportDescription", resourceCulture);
            }
        }

        public static string Receiver {
            get {
                return ResourceManager.GetString("Receiver", resourceCulture);
            }
        }

        public static string ReceiverConfig_ConfigureReceiverDescription {
            get {
                return ResourceManager.GetString("ReceiverConfig_ConfigureReceiverDescription", resourceCulture);
            }
        }

        public static string ReceiverConfig_FailedToLoadError {
            get {
                return ResourceManager.GetString("ReceiverConfig_FailedToLoadError", resourceCulture);
            }
        }


        public static string Recent {
            get {
                return ResourceManager.GetString("Recent", resourceCulture);
            }
        }

        public static string Reconnect {
            get {
                return ResourceManager.GetString("Reconnect", resourceCulture);
            }
        }

        public static string Record_CompleteFormat {
            get {
                return ResourceManager.GetString("Record_CompleteFormat", resourceCulture);
            }
        }

        public static string Record_CompleteWithoutFormat {
            get {
                return ResourceManager.GetString("Record_CompleteWithoutFormat", resourceCulture);
            }
        }

        public static string Record_DueDateInFutureWarning {
            get {
                return ResourceManager.GetString("Record_DueDateInFutureWarning", resourceCulture);
            }
        }

        public static string Record_TraitNotCompletedFormat {
            get {
                return ResourceManager.GetString("Record_TraitNotCompletedFormat", resourceCulture);
            }
        }


        public static string RecordDeletion_CannotDeleteAlreadyDeletedFormat {
            get {
                return ResourceManager.GetString("RecordDeletion_CannotDeleteAlreadyDeletedFormat", resourceCulture);
            }
        }

        public static string RecordDeletion_CannotDeleteFormat {
            get {
                return ResourceManager.GetString("RecordDeletion_CannotDeleteFormat", resourceCulture);
            }
        }

        public static string RecordDeletion_ConfirmFormat {
            get {
                return ResourceManager.GetString("RecordDeletion_ConfirmFormat", resourceCulture);
            }
        }

        public static string RecordDeletion_ForceDelete {
            get {
                return ResourceManager.GetString("RecordDeletion_ForceDelete", resourceCulture);
            }
        }

        public static string RecordDeletion_RelatedMultipleFormat {
            get {
                return ResourceManager.GetString("RecordDeletion_RelatedMultipleFormat", resourceCulture);
            }
        }

        public static string RecordDeletion_RelatedSingleFormat {
            get {
                return ResourceManager.GetString("RecordDeletion_RelatedSingleFormat", resourceCulture);
            }
        }

        public static string RecordDeletion_TitleFormat {
            get {
                return ResourceManager.GetString("RecordDeletion_TitleFormat", resourceCulture);
            }
        }

        public static string RecordDetails_FailedToLoad {
            get {
                return ResourceManager.GetString("RecordDetails_FailedToLoad", resourceCulture);
            }
        }

        public static string RecordFeed_SearchQueryFailed {
            get {
                return ResourceManager.GetString("RecordFeed_SearchQueryFailed", resourceCulture);
            }
        }

        public static string RecordMultiSelect_CannotBulkAdd {
            get {
                return ResourceManager.GetString("RecordMultiSelect_CannotBulkAdd", resourceCulture);
            }
        }

        public static string RecordMultiSelect_CannotDeleteMultipleRelated {
            get {
                return ResourceManager.GetString("RecordMultiSelect_CannotDeleteMultipleRelated", resourceCulture);
            }
        }

        public static string RecordMultiSelect_CannotDeleteSingleRelated {
            get {
                return ResourceManager.GetString("RecordMultiSelect_CannotDeleteSingleRelated", resourceCulture);
            }
        }

        public static string RecordMultiSelect_CannotDeleteSingleRelatedRecord {
            get {
                return ResourceManager.GetString("RecordMultiSelect_CannotDeleteSingleRelatedRecord", resourceCulture);
            }
        }

        public static string RecordMultiSelect_DeleteConfirmMessage {
            get {
                return ResourceManager.GetString("RecordMultiSelect_DeleteConfirmMessage", resourceCulture);
            }
        }

        public static string RecordMultiSelect_Deleting {
            get {
                return ResourceManager.GetString("RecordMultiSelect_Deleting", resourceCulture);
            }
        }

        public static string RecordMultiSelect_MultipleRecordsCouldNotBeDeleted {
            get {
                return ResourceManager.GetString("RecordMultiSelect_MultipleRecordsCouldNotBeDeleted", resourceCulture);
            }
        }

        public static string RecordMultiSelect_MultipleRelatedFragment {
            get {
                return ResourceManager.GetString("RecordMultiSelect_MultipleRelatedFragment", resourceCulture);
            }
        }

        public static string RecordMultiSelect_NoRelatedRecordTypes {
            get {
                return ResourceManager.GetString("RecordMultiSelect_NoRelatedRecordTypes", resourceCulture);
            }
        }

        public static string RecordMultiSelect_RecordCouldNotBeDeleted {
            get {
                return ResourceManager.GetString("RecordMultiSelect_RecordCouldNotBeDeleted", resourceCulture);
            }
        }

        public static string RecordMultiSelect_RecordsText {
            get {
                return ResourceManager.GetString("RecordMultiSelect_RecordsText", resourceCulture);
            }
        }

        public static string RecordMultiSelect_RecordText {
            get {
                return ResourceManager.GetString("RecordMultiSelect_RecordText", resourceCulture);
            }
        }

        public static string RecordMultiSelect_RelatedData {
            get {
                return ResourceManager.GetString("RecordMultiSelect_RelatedData", resourceCulture);
            }
        }

        public static string RecordMultiSelect_SameRecordTypeRequired {
            get {
                return ResourceManager.GetString("RecordMultiSelect_SameRecordTypeRequired", resourceCulture);
            }
        }

        public static string RecordMultiSelect_SingleRelatedFragment {
            get {
                return ResourceManager.GetString("RecordMultiSelect_SingleRelatedFragment", resourceCulture);
            }
        }

        public static string RecordType_AnyFormat {
            get {
                return ResourceManager.GetString("RecordType_AnyFormat", resourceCulture);
            }
        }

        public static string RecordType_GroupLabel {
            get {
                return ResourceManager.GetString("RecordType_GroupLabel", resourceCulture);
            }
        }

        public static string RecordTypes {
            get {
                return ResourceManager.GetString("RecordTypes", resourceCulture);
            }
        }

        public static string RecordTypeSelector_CannotSaveTemplateName {
            get {
                return ResourceManager.GetString("RecordTypeSelector_CannotSaveTemplateName", resourceCulture);
            }
        }

        public static string RecordTypeSelector_EditRecordType {
            get {
                return ResourceManager.GetString("RecordTypeSelector_EditRecordType", resourceCulture);
            }
        }

        public static string RecordTypeSelector_OverwriteExistingTemplate {
            get {
                return ResourceManager.GetString("RecordTypeSelector_OverwriteExistingTemplate", resourceCulture);
            }
        }

        public static string RecordTypeSelector_QueryFailed {
            get {
                return ResourceManager.GetString("RecordTypeSelector_QueryFailed", resourceCulture);
            }
        }

        public static string RecordTypeSelector_SaveAsTemplate {
            get {
                return ResourceManager.GetString("RecordTypeSelector_SaveAsTemplate", resourceCulture);
            }
        }

        public static string RecordTypeSelector_SelectRecordType {
            get {
                return ResourceManager.GetString("RecordTypeSelector_SelectRecordType", resourceCulture);
            }
        }

        public static string RecordTypeSelector_SelectType {
            get {
                return ResourceManager.GetString("RecordTypeSelector_SelectType", resourceCulture);
            }
        }

        public static string RecordTypeSelector_SelectTypeOf {
            get {
                return ResourceManager.GetString("RecordTypeSelector_SelectTypeOf", resourceCulture);
            }
        }

        public static string RecordTypeSelector_TemplateAlreadyExists {
            get {
                return ResourceManager.GetString("RecordTypeSelector_TemplateAlreadyExists", resourceCulture);
            }
        }

        public static string RecordTypeSelector_TemplateName {
            get {
                return ResourceManager.GetString("RecordTypeSelector_TemplateName", resourceCulture);
            }
        }

        public static string RecordTypeSelector_TemplateNameDescription {
            get {
                return ResourceManager.GetString("RecordTypeSelector_TemplateNameDescription", resourceCulture);
            }
        }

        public static string RecordTypeSelector_TemplateRequiresName {
            get {
                return ResourceManager.GetString("RecordTypeSelector_TemplateRequiresName", resourceCulture);
            }
        }

        public static string RecordTypeSelector_TemplateSaved {
            get {
                return ResourceManager.GetString("RecordTypeSelector_TemplateSaved", resourceCulture);
            }
        }

        public static string RecordTypeSelector_ViewTemplates {
            get {
                return ResourceManager.GetString("RecordTypeSelector_ViewTemplates", resourceCulture);
            }
        }

        public static string RecordTypeTrait_ConditionalLogicExistsFormat {
            get {
                return ResourceManager.GetString("RecordTypeTrait_ConditionalLogicExistsFormat", resourceCulture);
            }
        }

        public static string RecordTypeTrait_ConditionalLogicExistsTitleFormat {
            get {
                return ResourceManager.GetString("RecordTypeTrait_ConditionalLogicExistsTitleFormat", resourceCulture);
            }
        }

        public static string RecordTypeTrait_DeleteAll {
            get {
                return ResourceManager.GetString("RecordTypeTrait_DeleteAll", resourceCulture);
            }
        }

        public static string RecordTypeTrait_DeleteConfirmFormat {
            get {
                return ResourceManager.GetString("RecordTypeTrait_DeleteConfirmFormat", resourceCulture);
            }
        }

        public static string RecordTypeTrait_DeleteFromAllTitleFormat {
            get {
                return ResourceManager.GetString("RecordTypeTrait_DeleteFromAllTitleFormat", resourceCulture);
            }
        }

        public static string RecordTypeTrait_DeleteFromChildren {
            get {
                return ResourceManager.GetString("RecordTypeTrait_DeleteFromChildren", resourceCulture);
            }
        }

        public static string RecordTypeTrait_DeleteFromChildrenWithData {
            get {
                return ResourceManager.GetString("RecordTypeTrait_DeleteFromChildrenWithData", resourceCulture);
            }
        }

        public static string RecordTypeTrait_ForceDeleteFormat {
            get {
                return ResourceManager.GetString("RecordTypeTrait_ForceDeleteFormat", resourceCulture);
            }
        }

        public static string RecordTypeTrait_ForceDeleteParent {
            get {
                return ResourceManager.GetString("RecordTypeTrait_ForceDeleteParent", resourceCulture);
            }
        }

        public static string RecordTypeTrait_ForceDeleteParentAndChildren {
            get {
                return ResourceManager.GetString("RecordTypeTrait_ForceDeleteParentAndChildren", resourceCulture);
            }
        }

        public static string RecordTypeTrait_HasExistingDataFormat {
            get {
                return ResourceManager.GetString("RecordTypeTrait_HasExistingDataFormat", resourceCulture);
            }
        }

        public static string RecordTypeTrait_HasExistingDataTitleFormat {
            get {
                return ResourceManager.GetString("RecordTypeTrait_HasExistingDataTitleFormat", resourceCulture);
            }
        }

        public static string RecordTypeTrait_KeepAll {
            get {
                return ResourceManager.GetString("RecordTypeTrait_KeepAll", resourceCulture);
            }
        }

        public static string RecordValueEditor_ErrorSaving {
            get {
                return ResourceManager.GetString("RecordValueEditor_ErrorSaving", resourceCulture);
            }
        }

        public static string RecordValueEditor_FormStillLoading {
            get {
                return ResourceManager.GetString("RecordValueEditor_FormStillLoading", resourceCulture);
            }
        }

        public static string Recurrence_CannotSaveForever {
            get {
                return ResourceManager.GetString("Recurrence_CannotSaveForever", resourceCulture);
            }
        }

        public static string ReferenceLayer_Available {
            get {
                return ResourceManager.GetString("ReferenceLayer_Available", resourceCulture);
            }
        }

        public static string ReferenceLayer_ConfirmDeleteFromCloud {
            get {
                return ResourceManager.GetString("ReferenceLayer_ConfirmDeleteFromCloud", resourceCulture);
            }
        }

        public static string ReferenceLayer_ConversionErrors {
            get {
                return ResourceManager.GetString("ReferenceLayer_ConversionErrors", resourceCulture);
            }
        }

        public static string ReferenceLayer_CopyingMap {
            get {
                return ResourceManager.GetString("ReferenceLayer_CopyingMap", resourceCulture);
            }
        }

        public static string ReferenceLayer_DeletedLocally {
            get {
                return ResourceManager.GetString("ReferenceLayer_DeletedLocally", resourceCulture);
            }
        }

        public static string ReferenceLayer_DeleteFromDevice {
            get {
                return ResourceManager.GetString("ReferenceLayer_DeleteFromDevice", resourceCulture);
            }
        }

        public static string ReferenceLayer_DownloadAndReplace {
            get {
                return ResourceManager.GetString("ReferenceLayer_DownloadAndReplace", resourceCulture);
            }
        }

        public static string ReferenceLayer_DownloadAndReplacePrompt {
            get {
                return ResourceManager.GetString("ReferenceLayer_DownloadAndReplacePrompt", resourceCulture);
            }
        }

        public static string ReferenceLayer_DownloadFailedCheckConnection {
            get {
                return ResourceManager.GetString("ReferenceLayer_DownloadFailedCheckConnection", resourceCulture);
            }
        }

        public static string ReferenceLayer_DownloadFailedMessage {
            get {
                return ResourceManager.GetString("ReferenceLayer_DownloadFailedMessage", resourceCulture);
            }
        }

        public static string ReferenceLayer_DownloadFailedNoLongerInCloud {
            get {
                return ResourceManager.GetString("ReferenceLayer_DownloadFailedNoLongerInCloud", resourceCulture);
            }
        }

        public static string ReferenceLayer_FailedToConvertFile {
            get {
                return ResourceManager.GetString("ReferenceLayer_FailedToConvertFile", resourceCulture);
            }
        }

        public static string ReferenceLayer_FailedToImportLayer {
            get {
                return ResourceManager.GetString("ReferenceLayer_FailedToImportLayer", resourceCulture);
            }
        }

        public static string ReferenceLayer_FileAlreadyExists {
            get {
                return ResourceManager.GetString("ReferenceLayer_FileAlreadyExists", resourceCulture);
            }
        }

        public static string ReferenceLayer_FileAlreadyExistsTitle {
            get {
                return ResourceManager.GetString("ReferenceLayer_FileAlreadyExistsTitle", resourceCulture);
            }
        }

        public static string ReferenceLayer_FileConversionFailed {
            get {
                return ResourceManager.GetString("ReferenceLayer_FileConversionFailed", resourceCulture);
            }
        }

        public static string ReferenceLayer_FilesAvailableToDownload {
            get {
                return ResourceManager.GetString("ReferenceLayer_FilesAvailableToDownload", resourceCulture);
            }
        }

        public static string ReferenceLayer_HasBeenDownloaded {
            get {
                return ResourceManager.GetString("ReferenceLayer_HasBeenDownloaded", resourceCulture);
            }
        }

        public static string ReferenceLayer_HasBeenUploaded {
            get {
                return ResourceManager.GetString("ReferenceLayer_HasBeenUploaded", resourceCulture);
            }
        }

        public static string ReferenceLayer_ImportUnsuccessful {
            get {
                return ResourceManager.GetString("ReferenceLayer_ImportUnsuccessful", resourceCulture);
            }
        }

        public static string ReferenceLayer_IncompleteDownload {
            get {
                return ResourceManager.GetString("ReferenceLayer_IncompleteDownload", resourceCulture);
            }
        }

        public static string ReferenceLayer_IncompleteDownloaded {
            get {
                return ResourceManager.GetString("ReferenceLayer_IncompleteDownloaded", resourceCulture);
            }
        }

        public static string ReferenceLayer_IncompleteUpload {
            get {
                return ResourceManager.GetString("ReferenceLayer_IncompleteUpload", resourceCulture);
            }
        }

        public static string ReferenceLayer_IncompleteUploadTitle {
            get {
                return ResourceManager.GetString("ReferenceLayer_IncompleteUploadTitle", resourceCulture);
            }
        }

        public static string ReferenceLayer_KeepLocal {
            get {
                return ResourceManager.GetString("ReferenceLayer_KeepLocal", resourceCulture);
            }
        }

        public static string ReferenceLayer_MakeLayerRequired {
            get {
                return ResourceManager.GetString("ReferenceLayer_MakeLayerRequired", resourceCulture);
            }
        }

        public static string ReferenceLayer_RemovedFromCloud {
            get {
                return ResourceManager.GetString("ReferenceLayer_RemovedFromCloud", resourceCulture);
            }
        }

        public static string ReferenceLayer_RequiredWarning {
            get {
                return ResourceManager.GetString("ReferenceLayer_RequiredWarning", resourceCulture);
            }
        }

        public static string ReferenceLayer_SetAsOptionalFormat {
            get {
                return ResourceManager.GetString("ReferenceLayer_SetAsOptionalFormat", resourceCulture);
            }
        }

        public static string ReferenceLayer_SetAsRequiredFormat {
            get {
                return ResourceManager.GetString("ReferenceLayer_SetAsRequiredFormat", resourceCulture);
            }
        }

        public static string ReferenceLayer_SyncingBeforeUpload {
            get {
                return ResourceManager.GetString("ReferenceLayer_SyncingBeforeUpload", resourceCulture);
            }
        }

        public static string ReferenceLayer_TileFormatNotSupported {
            get {
                return ResourceManager.GetString("ReferenceLayer_TileFormatNotSupported", resourceCulture);
            }
        }

        public static string ReferenceLayer_UnableToDelete {
            get {
                return ResourceManager.GetString("ReferenceLayer_UnableToDelete", resourceCulture);
            }
        }

        public static string ReferenceLayer_UploadAndReplace {
            get {
                return ResourceManager.GetString("ReferenceLayer_UploadAndReplace", resourceCulture);
            }
        }

        public static string ReferenceLayer_UploadAndReplacePrompt {
            get {
                return ResourceManager.GetString("ReferenceLayer_UploadAndReplacePrompt", resourceCulture);
            }
        }

        public static string ReferenceLayer_UploadFailed {
            get {
                return ResourceManager.GetString("ReferenceLayer_UploadFailed", resourceCulture);
            }
        }

        public static string ReferenceLayer_UploadInvalidFileSize {
            get {
                return ResourceManager.GetString("ReferenceLayer_UploadInvalidFileSize", resourceCulture);
            }
        }

        public static string ReferenceLayer_UploadInvalidSameAsCloud {
            get {
                return ResourceManager.GetString("ReferenceLayer_UploadInvalidSameAsCloud", resourceCulture);
            }
        }

        public static string ReferenceLayer_UploadToCloud {
            get {
                return ResourceManager.GetString("ReferenceLayer_UploadToCloud", resourceCulture);
            }
        }

        public static string ReferenceLayer_UploadToCloudPrompt {
            get {
                return ResourceManager.GetString("ReferenceLayer_UploadToCloudPrompt", resourceCulture);
            }
        }

        public static string ReferenceLayer_UploadToCloudTitle {
            get {
                return ResourceManager.GetString("ReferenceLayer_UploadToCloudTitle", resourceCulture);
            }
        }

        public static string ReferenceLayer_ViewLayerFiles {
            get {
                return ResourceManager.GetString("ReferenceLayer_ViewLayerFiles", resourceCulture);
            }
        }

        public static string ReferenceLayer_YesDeleteAndDontRequire {
            get {
                return ResourceManager.GetString("ReferenceLayer_YesDeleteAndDontRequire", resourceCulture);
            }
        }

        public static string ReferenceLayer_YesDeleteFromCloud {
            get {
                return ResourceManager.GetString("ReferenceLayer_YesDeleteFromCloud", resourceCulture);
            }
        }

        public static string ReferenceLayer_YesDeleteLocalFile {
            get {
                return ResourceManager.GetString("ReferenceLayer_YesDeleteLocalFile", resourceCulture);
            }
        }

        public static string ReferenceLayer_YesDownloadAndReplace {
            get {
                return ResourceManager.GetString("ReferenceLayer_YesDownloadAndReplace", resourceCulture);
            }
        }

        public static string ReferenceLayer_YesUploadAndReplace {
            get {
                return ResourceManager.GetString("ReferenceLayer_YesUploadAndReplace", resourceCulture);
            }
        }

        public static string RelatedData_AlreadyLinkedFormat {
            get {
                return ResourceManager.GetString("RelatedData_AlreadyLinkedFormat", resourceCulture);
            }
        }

        public static string RelatedData_AnotherRecord {
            get {
                return ResourceManager.GetString("RelatedData_AnotherRecord", resourceCulture);
            }
        }

        public static string RelatedData_LinkIncompatibleFormat {
            get {
                return ResourceManager.GetString("RelatedData_LinkIncompatibleFormat", resourceCulture);
            }
        }

        public static string RelatedData_LinkingFailedFormat {
            get {
                return ResourceManager.GetString("RelatedData_LinkingFailedFormat", resourceCulture);
            }
        }

        public static string RelatedData_OverwriteRelationshipFormat {
            get {
                return ResourceManager.GetString("RelatedData_OverwriteRelationshipFormat", resourceCulture);
            }
        }

        public static string RelatedData_PreviousRelationshipExists {
            get {
                return ResourceManager.GetString("RelatedData_PreviousRelationshipExists", resourceCulture);
            }
        }

        public static string RelatedTableType {
            get {
                return ResourceManager.GetString("RelatedTableType", resourceCulture);
            }
        }

        public static string Relationship_FormDataMustBeValid {
            get {
                return ResourceManager.GetString("Relationship_FormDataMustBeValid", resourceCulture);
            }
        }

        public static string Relationship_InvalidDataTitle {
            get {
                return ResourceManager.GetString("Relationship_InvalidDataTitle", resourceCulture);
            }
        }

        public static string RelationshipFieldOptions_NewAndExistingConflict {
            get {
                return ResourceManager.GetString("RelationshipFieldOptions_NewAndExistingConflict", resourceCulture);
            }
        }

        public static string RelationshipFieldOptions_Options {
            get {
                return ResourceManager.GetString("RelationshipFieldOptions_Options", resourceCulture);
            }
        }

        public static string RelationshipFieldSetup_NoRecordTypeSelected {
            get {
                return ResourceManager.GetString("RelationshipFieldSetup_NoRecordTypeSelected", resourceCulture);
            }
        }

        public static string RelationshipFieldSetup_RelatedRecordType {
            get {
                return ResourceManager.GetString("RelationshipFieldSetup_RelatedRecordType", resourceCulture);
            }
        }

        public static string RelationshipFieldSetup_SelectRecordType {
            get {
                return ResourceManager.GetString("RelationshipFieldSetup_SelectRecordType", resourceCulture);
            }
        }

        public static string RelationshipFieldSetup_SelectRelatedRecordType {
            get {
                return ResourceManager.GetString("RelationshipFieldSetup_SelectRelatedRecordType", resourceCulture);
            }
        }

        public static string RelationshipList_FailedToDeleteFormat {
            get {
                return ResourceManager.GetString("RelationshipList_FailedToDeleteFormat", resourceCulture);
            }
        }

        public static string RelationshipList_MissingRecordTypeFormat {
            get {
                return ResourceManager.GetString("RelationshipList_MissingRecordTypeFormat", resourceCulture);
            }
        }

        public static string Rename {
            get {
                return ResourceManager.GetString("Rename", resourceCulture);
            }
        }

        public static string Report {
            get {
                return ResourceManager.GetString("Report", resourceCulture);
            }
        }

        public static string Report_Cancelling {
            get {
                return ResourceManager.GetString("Report_Cancelling", resourceCulture);
            }
        }

        public static string Report_EmptyReportName {
            get {
                return ResourceManager.GetString("Report_EmptyReportName", resourceCulture);
            }
        }

        public static string Report_ExportCancelled {
            get {
                return ResourceManager.GetString("Report_ExportCancelled", resourceCulture);
            }
        }

        public static string Report_ExportComplete {
            get {
                return ResourceManager.GetString("Report_ExportComplete", resourceCulture);
            }
        }

        public static string Report_ExportedTo {
            get {
                return ResourceManager.GetString("Report_ExportedTo", resourceCulture);
            }
        }

        public static string Report_ExportFailedNoAttachments {
            get {
                return ResourceManager.GetString("Report_ExportFailedNoAttachments", resourceCulture);
            }
        }

        public static string Report_Exporting {
            get {
                return ResourceManager.GetString("Report_Exporting", resourceCulture);
            }
        }

        public static string Report_FailedToExport {
            get {
                return ResourceManager.GetString("Report_FailedToExport", resourceCulture);
            }
        }

        public static string Report_FailedToSaveTemplate {
            get {
                return ResourceManager.GetString("Report_FailedToSaveTemplate", resourceCulture);
            }
        }

        public static string Report_GenerateReport {
            get {
                return ResourceManager.GetString("Report_GenerateReport", resourceCulture);
            }
        }

        public static string Report_LicenseRequiredExport {
            get {
                return ResourceManager.GetString("Report_LicenseRequiredExport", resourceCulture);
            }
        }

        public static string Report_OverwriteTemplate {
            get {
                return ResourceManager.GetString("Report_OverwriteTemplate", resourceCulture);
            }
        }

        public static string Report_OverwriteTemplateMessage {
            get {
                return ResourceManager.GetString("Report_OverwriteTemplateMessage", resourceCulture);
            }
        }

        public static string Report_PdfExportFailed {
            get {
                return ResourceManager.GetString("Report_PdfExportFailed", resourceCulture);
            }
        }

        public static string Report_SavedTemplate {
            get {
                return ResourceManager.GetString("Report_SavedTemplate", resourceCulture);
            }
        }

        public static string Report_SavedTemplatesNotAvailable {
            get {
                return ResourceManager.GetString("Report_SavedTemplatesNotAvailable", resourceCulture);
            }
        }

        public static string Report_SavedTemplatesNotAvailableTitle {
            get {
                return ResourceManager.GetString("Report_SavedTemplatesNotAvailableTitle", resourceCulture);
            }
        }

        public static string Report_SelectAdditionalItems {
            get {
                return ResourceManager.GetString("Report_SelectAdditionalItems", resourceCulture);
            }
        }

        public static string Report_SelectExportFormat {
            get {
                return ResourceManager.GetString("Report_SelectExportFormat", resourceCulture);
            }
        }

        public static string Report_ShowInFolder {
            get {
                return ResourceManager.GetString("Report_ShowInFolder", resourceCulture);
            }
        }

        public static string ReportData_CrsUpdate {
            get {
                return ResourceManager.GetString("ReportData_CrsUpdate", resourceCulture);
            }
        }

        public static string ReportData_FailedToFindCrs {
            get {
                return ResourceManager.GetString("ReportData_FailedToFindCrs", resourceCulture);
            }
        }

        public static string ReportData_FailedToUpdateCrs {
            get {
                return ResourceManager.GetString("ReportData_FailedToUpdateCrs", resourceCulture);
            }
        }

        public static string ReportData_UnableToUpdateCrs {
            get {
                return ResourceManager.GetString("ReportData_UnableToUpdateCrs", resourceCulture);
            }
        }

        public static string Reports {
            get {
                return ResourceManager.GetString("Reports", resourceCulture);
            }
        }

        public static string Required {
            get {
                return ResourceManager.GetString("Required", resourceCulture);
            }
        }

        public static string Resume {
            get {
                return ResourceManager.GetString("Resume", resourceCulture);
            }
        }

        public static string Retained {
            get {
                return ResourceManager.GetString("Retained", resourceCulture);
            }
        }

        public static string Retry {
            get {
                return ResourceManager.GetString("Retry", resourceCulture);
            }
        }

        public static string SatellitesInFix {
            get {
                return ResourceManager.GetString("SatellitesInFix", resourceCulture);
            }
        }

        public static string SatellitesInView {
            get {
                return ResourceManager.GetString("SatellitesInView", resourceCulture);
            }
        }

        public static string Save {
            get {
                return ResourceManager.GetString("Save", resourceCulture);
            }
        }

        public static string SavedReports_ConfirmDeleteQuickFilter {
            get {
                return ResourceManager.GetString("SavedReports_ConfirmDeleteQuickFilter", resourceCulture);
            }
        }
        public static string SavedReports_NoReportFiltersFound {
            get {
                return ResourceManager.GetString("SavedReports_NoReportFiltersFound", resourceCulture);
            }
        }
        public static string SaveFile {
            get {
                return ResourceManager.GetString("SaveFile", resourceCulture);
            }
        }

        public static string Search {
            get {
                return ResourceManager.GetString("Search", resourceCulture);
            }
        }

        public static string Search_DeleteAllOrphanedRecords {
            get {
                return ResourceManager.GetString("Search_DeleteAllOrphanedRecords", resourceCulture);
            }
        }

        public static string Search_FailedFormat {
            get {
                return ResourceManager.GetString("Search_FailedFormat", resourceCulture);
            }
        }

        public static string Search_FailedToSearch {
            get {
                return ResourceManager.GetString("Search_FailedToSearch", resourceCulture);
            }
        }

        public static string Search_KeepRecords {
            get {
                return ResourceManager.GetString("Search_KeepRecords", resourceCulture);
            }
        }

        public static string Search_OrphanedRecordMessage {
            get {
                return ResourceManager.GetString("Search_OrphanedRecordMessage", resourceCulture);
            }
        }

        public static string Search_OrphanedRecordTitle {
            get {
                return ResourceManager.GetString("Search_OrphanedRecordTitle", resourceCulture);
            }
        }

        public static string Search_RecordSearchFailed {
            get {
                return ResourceManager.GetString("Search_RecordSearchFailed", resourceCulture);
            }
        }
}
