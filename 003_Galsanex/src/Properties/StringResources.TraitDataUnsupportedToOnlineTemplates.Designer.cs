namespace Galsanex.Properties {
    public partial class StringResources {

        public static string TraitData_UnsupportedFieldFormat {
            get {
                return ResourceManager.GetString("TraitData_UnsupportedFieldFormat", resourceCulture);
            }
        }
        
        public static string TraitDataArray_CannotAddEmptyFormat {
            get {
                return ResourceManager.GetString("TraitDataArray_CannotAddEmptyFormat", resourceCulture);
            }
        }
        
        public static string TraitDataArray_CannotSkipWithData {
            get {
                return ResourceManager.GetString("TraitDataArray_CannotSkipWithData", resourceCulture);
            }
        }
        
        public static string TraitMapping_FieldIsRequired {
            get {
                return ResourceManager.GetString("TraitMapping_FieldIsRequired", resourceCulture);
            }
        }
        
        public static string TraitMapping_FieldRequiredFormat {
            get {
                return ResourceManager.GetString("TraitMapping_FieldRequiredFormat", resourceCulture);
            }
        }
        
        public static string Trial_ActivationFailedFormat {
            get {
                return ResourceManager.GetString("Trial_ActivationFailedFormat", resourceCulture);
            }
        }
        
        public static string Type {
            get {
                return ResourceManager.GetString("Type", resourceCulture);
            }
        }
        
        public static string UnitSettings_DescriptionText {
            get {
                return ResourceManager.GetString("UnitSettings_DescriptionText", resourceCulture);
            }
        }
        
        public static string UnsupportedCoordinateSystemMessage {
            get {
                return ResourceManager.GetString("UnsupportedCoordinateSystemMessage", resourceCulture);
            }
        }
        
        public static string UnsupportedOfflineLayerFile {
            get {
                return ResourceManager.GetString("UnsupportedOfflineLayerFile", resourceCulture);
            }
        }
        
        public static string UpdateRate {
            get {
                return ResourceManager.GetString("UpdateRate", resourceCulture);
            }
        }
        
        public static string UserAccount_AccountRemovedLocallyMessage {
            get {
                return ResourceManager.GetString("UserAccount_AccountRemovedLocallyMessage", resourceCulture);
            }
        }
        
        public static string UserAccount_AccountRemovedLocallyTitle {
            get {
                return ResourceManager.GetString("UserAccount_AccountRemovedLocallyTitle", resourceCulture);
            }
        }
        
        public static string UserAccount_ActivatingLicense {
            get {
                return ResourceManager.GetString("UserAccount_ActivatingLicense", resourceCulture);
            }
        }
        
        public static string UserAccount_AddAccount {
            get {
                return ResourceManager.GetString("UserAccount_AddAccount", resourceCulture);
            }
        }
        
        public static string UserAccount_AuthenticationCanceled {
            get {
                return ResourceManager.GetString("UserAccount_AuthenticationCanceled", resourceCulture);
            }
        }
        
        public static string UserAccount_AuthenticationFailed {
            get {
                return ResourceManager.GetString("UserAccount_AuthenticationFailed", resourceCulture);
            }
        }
        
        public static string UserAccount_CloseProject {
            get {
                return ResourceManager.GetString("UserAccount_CloseProject", resourceCulture);
            }
        }
        
        public static string UserAccount_DeleteAccountCanceled {
            get {
                return ResourceManager.GetString("UserAccount_DeleteAccountCanceled", resourceCulture);
            }
        }
        
        public static string UserAccount_DeleteAccountFailed {
            get {
                return ResourceManager.GetString("UserAccount_DeleteAccountFailed", resourceCulture);
            }
        }
        
        public static string UserAccount_DeleteAccountMessage {
            get {
                return ResourceManager.GetString("UserAccount_DeleteAccountMessage", resourceCulture);
            }
        }
        
        public static string UserAccount_DeleteAccountTitle {
            get {
                return ResourceManager.GetString("UserAccount_DeleteAccountTitle", resourceCulture);
            }
        }
        
        public static string UserAccount_LicensesExpiringSoon {
            get {
                return ResourceManager.GetString("UserAccount_LicensesExpiringSoon", resourceCulture);
            }
        }
        
        public static string UserAccount_LicensesExpiringSoonPlural {
            get {
                return ResourceManager.GetString("UserAccount_LicensesExpiringSoonPlural", resourceCulture);
            }
        }
        
        public static string UserAccount_LogoutFailed {
            get {
                return ResourceManager.GetString("UserAccount_LogoutFailed", resourceCulture);
            }
        }
        
        public static string UserAccount_OpenProjectMessage {
            get {
                return ResourceManager.GetString("UserAccount_OpenProjectMessage", resourceCulture);
            }
        }
        
        public static string UserAccount_OpenProjectTitle {
            get {
                return ResourceManager.GetString("UserAccount_OpenProjectTitle", resourceCulture);
            }
        }
        
        public static string UserAccount_RefreshingLicenses {
            get {
                return ResourceManager.GetString("UserAccount_RefreshingLicenses", resourceCulture);
            }
        }
        
        public static string UserAccount_RefreshLicensesFailed {
            get {
                return ResourceManager.GetString("UserAccount_RefreshLicensesFailed", resourceCulture);
            }
        }
        
        public static string UserAccount_SignIn {
            get {
                return ResourceManager.GetString("UserAccount_SignIn", resourceCulture);
            }
        }
        
        public static string UserAccount_SwitchingAccounts {
            get {
                return ResourceManager.GetString("UserAccount_SwitchingAccounts", resourceCulture);
            }
        }
        
        public static string Username {
            get {
                return ResourceManager.GetString("Username", resourceCulture);
            }
        }
        
        public static string Value {
            get {
                return ResourceManager.GetString("Value", resourceCulture);
            }
        }
        
        public static string ViewTask {
            get {
                return ResourceManager.GetString("ViewTask", resourceCulture);
            }
        }
        
        public static string WaitingForFile {
            get {
                return ResourceManager.GetString("WaitingForFile", resourceCulture);
            }
        }
        
        public static string WaitingForPhoto {
            get {
                return ResourceManager.GetString("WaitingForPhoto", resourceCulture);
            }
        }
        
        public static string Wizard_NewRecordType {
            get {
                return ResourceManager.GetString("Wizard_NewRecordType", resourceCulture);
            }
        }
        
        public static string Workspace_DefaultProjectName {
            get {
                return ResourceManager.GetString("Workspace_DefaultProjectName", resourceCulture);
            }
        }
        
        public static string Workspace_LoadFailedBodyFormat {
            get {
                return ResourceManager.GetString("Workspace_LoadFailedBodyFormat", resourceCulture);
            }
        }
        
        public static string Workspace_LoadFailedTitle {
            get {
                return ResourceManager.GetString("Workspace_LoadFailedTitle", resourceCulture);
            }
        }
        
        public static string Yes {
            get {
                return ResourceManager.GetString("Yes", resourceCulture);
            }
        }
        
        public static string UserAccess_AccountRequiredMessage {
            get {
                return ResourceManager.GetString("UserAccess_AccountRequiredMessage", resourceCulture);
            }
        }
        
        public static string UserAccess_LicenseRequiredMessage {
            get {
                return ResourceManager.GetString("UserAccess_LicenseRequiredMessage", resourceCulture);
            }
        }
        
        public static string Recurrence_None {
            get {
                return ResourceManager.GetString("Recurrence_None", resourceCulture);
            }
        }
        
        public static string Recurrence_Hourly {
            get {
                return ResourceManager.GetString("Recurrence_Hourly", resourceCulture);
            }
        }
        
        public static string Recurrence_Daily {
            get {
                return ResourceManager.GetString("Recurrence_Daily", resourceCulture);
            }
        }
        
        public static string Recurrence_Weekly {
            get {
                return ResourceManager.GetString("Recurrence_Weekly", resourceCulture);
            }
        }
        
        public static string Recurrence_Monthly {
            get {
                return ResourceManager.GetString("Recurrence_Monthly", resourceCulture);
            }
        }
        
        public static string Recurrence_Yearly {
            get {
                return ResourceManager.GetString("Recurrence_Yearly", resourceCulture);
            }
        }
        
        public static string RtkProvider_ManageNtripProfiles {
            get {
                return ResourceManager.GetString("RtkProvider_ManageNtripProfiles", resourceCulture);
            }
        }
        
        public static string RtkProvider_AddNtripProfile {
            get {
                return ResourceManager.GetString("RtkProvider_AddNtripProfile", resourceCulture);
            }
        }
        
        public static string EditStyle_ApplyToAllFormat {
            get {
                return ResourceManager.GetString("EditStyle_ApplyToAllFormat", resourceCulture);
            }
        }
        
        public static string Filter_NestedFieldsFormat {
            get {
                return ResourceManager.GetString("Filter_NestedFieldsFormat", resourceCulture);
            }
        }
        
        public static string EditControl_CheckboxValuesLabel {
            get {
                return ResourceManager.GetString("EditControl_CheckboxValuesLabel", resourceCulture);
            }
        }
        
        public static string Home_FolderNameLabel {
            get {
                return ResourceManager.GetString("Home_FolderNameLabel", resourceCulture);
            }
        }
        
        public static string Home_RenameFolderTitle {
            get {
                return ResourceManager.GetString("Home_RenameFolderTitle", resourceCulture);
            }
        }
        
        public static string ProjectFolder_CreateFolderTitle {
            get {
                return ResourceManager.GetString("ProjectFolder_CreateFolderTitle", resourceCulture);
            }
        }
        
        public static string ReportWizard_ReportNameLabel {
            get {
                return ResourceManager.GetString("ReportWizard_ReportNameLabel", resourceCulture);
            }
        }
        
        public static string Config_LocationAccuracyWarnings {
            get {
                return ResourceManager.GetString("Config_LocationAccuracyWarnings", resourceCulture);
            }
        }
        
        public static string Config_BackgroundLocationPermissions {
            get {
                return ResourceManager.GetString("Config_BackgroundLocationPermissions", resourceCulture);
            }
        }
        
        public static string Config_GnssReceiverSettings {
            get {
                return ResourceManager.GetString("Config_GnssReceiverSettings", resourceCulture);
            }
        }
        
        public static string Config_NetworkRtkSettings {
            get {
                return ResourceManager.GetString("Config_NetworkRtkSettings", resourceCulture);
            }
        }
        
        public static string Config_CoordinateSystems {
            get {
                return ResourceManager.GetString("Config_CoordinateSystems", resourceCulture);
            }
        }
        
        public static string Config_CoordinateReferenceSystems {
            get {
                return ResourceManager.GetString("Config_CoordinateReferenceSystems", resourceCulture);
            }
        }
        
        public static string Config_CloudSync {
            get {
                return ResourceManager.GetString("Config_CloudSync", resourceCulture);
            }
        }
        
        public static string Config_MapViewPreferences {
            get {
                return ResourceManager.GetString("Config_MapViewPreferences", resourceCulture);
            }
        }
        
        public static string Config_UnitPreferences {
            get {
                return ResourceManager.GetString("Config_UnitPreferences", resourceCulture);
            }
        }
        
        public static string ColorPicker_HexCannotBeEmpty {
            get {
                return ResourceManager.GetString("ColorPicker_HexCannotBeEmpty", resourceCulture);
            }
        }
        
        public static string ColorPicker_InvalidHexColor {
            get {
                return ResourceManager.GetString("ColorPicker_InvalidHexColor", resourceCulture);
            }
        }
        
        public static string ColorPicker_UnableToParseColor {
            get {
                return ResourceManager.GetString("ColorPicker_UnableToParseColor", resourceCulture);
            }
        }
        
        public static string Import_ColumnMappingRequired {
            get {
                return ResourceManager.GetString("Import_ColumnMappingRequired", resourceCulture);
            }
        }
        
        public static string Import_SourceFieldMappingRequired {
            get {
                return ResourceManager.GetString("Import_SourceFieldMappingRequired", resourceCulture);
            }
        }
        
        public static string ReferenceLayer_CloudFileDifferentFormat {
            get {
                return ResourceManager.GetString("ReferenceLayer_CloudFileDifferentFormat", resourceCulture);
            }
        }
        
        public static string Export_ExportingShapefile {
            get {
                return ResourceManager.GetString("Export_ExportingShapefile", resourceCulture);
            }
        }
        
        public static string Export_ExportingFormat {
            get {
                return ResourceManager.GetString("Export_ExportingFormat", resourceCulture);
            }
        }
        
        public static string Export_ExportingCountFormat {
            get {
                return ResourceManager.GetString("Export_ExportingCountFormat", resourceCulture);
            }
        }
        
        public static string Export_WritingShapefileFormat {
            get {
                return ResourceManager.GetString("Export_WritingShapefileFormat", resourceCulture);
            }
        }
        
        public static string Export_GatheringData {
            get {
                return ResourceManager.GetString("Export_GatheringData", resourceCulture);
            }
        }
        
        public static string Export_FormattingRows {
            get {
                return ResourceManager.GetString("Export_FormattingRows", resourceCulture);
            }
        }
        
        public static string Export_SavingFile {
            get {
                return ResourceManager.GetString("Export_SavingFile", resourceCulture);
            }
        }
        
        public static string Export_GettingAttachments {
            get {
                return ResourceManager.GetString("Export_GettingAttachments", resourceCulture);
            }
        }
        
        public static string Export_DownloadingAttachmentFormat {
            get {
                return ResourceManager.GetString("Export_DownloadingAttachmentFormat", resourceCulture);
            }
        }
        
        public static string Export_ZippingContents {
            get {
                return ResourceManager.GetString("Export_ZippingContents", resourceCulture);
            }
        }
        
        public static string Project_Initializing {
            get {
                return ResourceManager.GetString("Project_Initializing", resourceCulture);
            }
        }
        
        public static string Project_LoadingSubscription {
            get {
                return ResourceManager.GetString("Project_LoadingSubscription", resourceCulture);
            }
        }
        
        public static string Project_LoadingTemplate {
            get {
                return ResourceManager.GetString("Project_LoadingTemplate", resourceCulture);
            }
        }
        
        public static string Project_Finalizing {
            get {
                return ResourceManager.GetString("Project_Finalizing", resourceCulture);
            }
        }
        
        public static string Sync_PushingFormat {
            get {
                return ResourceManager.GetString("Sync_PushingFormat", resourceCulture);
            }
        }
        
        public static string GnssConfig_DisconnectingFormat {
            get {
                return ResourceManager.GetString("GnssConfig_DisconnectingFormat", resourceCulture);
            }
        }
        
        public static string GnssConfig_ConnectingFormat {
            get {
                return ResourceManager.GetString("GnssConfig_ConnectingFormat", resourceCulture);
            }
        }
        
        public static string EditStyle_ApplyingStyleFormat {
            get {
                return ResourceManager.GetString("EditStyle_ApplyingStyleFormat", resourceCulture);
            }
        }
        
        public static string RecordType_DeletingTraitFormat {
            get {
                return ResourceManager.GetString("RecordType_DeletingTraitFormat", resourceCulture);
            }
        }
        
        public static string TemplateDesigner_DeletingFormat {
            get {
                return ResourceManager.GetString("TemplateDesigner_DeletingFormat", resourceCulture);
            }
        }
        
        public static string Common_Downloading {
            get {
                return ResourceManager.GetString("Common_Downloading", resourceCulture);
            }
        }
        
        public static string License_PointRecordTypeRequired {
            get {
                return ResourceManager.GetString("License_PointRecordTypeRequired", resourceCulture);
            }
        }
        
        public static string License_RecordTypeEditPreviewOnly {
            get {
                return ResourceManager.GetString("License_RecordTypeEditPreviewOnly", resourceCulture);
            }
        }
        
        public static string License_EditRecordRequiredFormat {
            get {
                return ResourceManager.GetString("License_EditRecordRequiredFormat", resourceCulture);
            }
        }
        
        public static string GnssConfig_RtkActivationFailed {
            get {
                return ResourceManager.GetString("GnssConfig_RtkActivationFailed", resourceCulture);
            }
        }
        
        public static string GnssConfig_RtkLicenseInUse {
            get {
                return ResourceManager.GetString("GnssConfig_RtkLicenseInUse", resourceCulture);
            }
        }
        
        public static string License_TemplateEditPreview {
            get {
                return ResourceManager.GetString("License_TemplateEditPreview", resourceCulture);
            }
        }
        
        public static string License_TemplateCreationPreview {
            get {
                return ResourceManager.GetString("License_TemplateCreationPreview", resourceCulture);
            }
        }
        
        public static string Permission_NoAccessCreateRecordTypes {
            get {
                return ResourceManager.GetString("Permission_NoAccessCreateRecordTypes", resourceCulture);
            }
        }
        
        public static string Permission_NoAccessEditProject {
            get {
                return ResourceManager.GetString("Permission_NoAccessEditProject", resourceCulture);
            }
        }
        
        public static string Permission_AdminRequiredEditTemplate {
            get {
                return ResourceManager.GetString("Permission_AdminRequiredEditTemplate", resourceCulture);
            }
        }
        
        public static string Permission_NoAccessEditTemplate {
            get {
                return ResourceManager.GetString("Permission_NoAccessEditTemplate", resourceCulture);
            }
        }
        
        public static string MapLayer_ConversionTimedOut {
            get {
                return ResourceManager.GetString("MapLayer_ConversionTimedOut", resourceCulture);
            }
        }
        
        public static string MapLayer_ConversionFailed {
            get {
                return ResourceManager.GetString("MapLayer_ConversionFailed", resourceCulture);
            }
        }
        
        public static string MapLayer_ImageConversionRequired {
            get {
                return ResourceManager.GetString("MapLayer_ImageConversionRequired", resourceCulture);
            }
        }
        
        public static string MapLayer_Reproject {
            get {
                return ResourceManager.GetString("MapLayer_Reproject", resourceCulture);
            }
        }
        
        public static string MapLayer_ImportAsIs {
            get {
                return ResourceManager.GetString("MapLayer_ImportAsIs", resourceCulture);
            }
        }
        
        public static string MapLayer_ImageTooLargeConvertMobile {
            get {
                return ResourceManager.GetString("MapLayer_ImageTooLargeConvertMobile", resourceCulture);
            }
        }
        
        public static string MapLayer_ImageTooLargeConvertDesktop {
            get {
                return ResourceManager.GetString("MapLayer_ImageTooLargeConvertDesktop", resourceCulture);
            }
        }
        
        public static string MapLayer_ConvertFailedMobile {
            get {
                return ResourceManager.GetString("MapLayer_ConvertFailedMobile", resourceCulture);
            }
        }
        
        public static string MapLayer_ConvertFailedDesktop {
            get {
                return ResourceManager.GetString("MapLayer_ConvertFailedDesktop", resourceCulture);
            }
        }
        
        public static string MapLayer_ReprojectingGeoTiff {
            get {
                return ResourceManager.GetString("MapLayer_ReprojectingGeoTiff", resourceCulture);
            }
        }
        
        public static string MapLayer_ConvertingGeoTiff {
            get {
                return ResourceManager.GetString("MapLayer_ConvertingGeoTiff", resourceCulture);
            }
        }
        
        public static string DiskSpace_CriticalMessage {
            get {
                return ResourceManager.GetString("DiskSpace_CriticalMessage", resourceCulture);
            }
        }
        
        public static string DiskSpace_CriticalTitle {
            get {
                return ResourceManager.GetString("DiskSpace_CriticalTitle", resourceCulture);
            }
        }
        
        public static string DiskSpace_LowWarning {
            get {
                return ResourceManager.GetString("DiskSpace_LowWarning", resourceCulture);
            }
        }
        
        public static string Import_ShapeFileAborted {
            get {
                return ResourceManager.GetString("Import_ShapeFileAborted", resourceCulture);
            }
        }
        
        public static string GnssConfig_ConnectionFailedFormat {
            get {
                return ResourceManager.GetString("GnssConfig_ConnectionFailedFormat", resourceCulture);
            }
        }
        
        public static string GnssConfig_NoLocationDataFormat {
            get {
                return ResourceManager.GetString("GnssConfig_NoLocationDataFormat", resourceCulture);
            }
        }
        
        public static string RecordTypeTrait_MissingRelatedRecordTypeFormat {
            get {
                return ResourceManager.GetString("RecordTypeTrait_MissingRelatedRecordTypeFormat", resourceCulture);
            }
        }
        
        public static string Relationship_AlreadyLinked {
            get {
                return ResourceManager.GetString("Relationship_AlreadyLinked", resourceCulture);
            }
        }
        
        public static string ConditionalAction_SetValueNotSupportedFormat {
            get {
                return ResourceManager.GetString("ConditionalAction_SetValueNotSupportedFormat", resourceCulture);
            }
        }
        
        public static string Validation_CannotBeEmpty {
            get {
                return ResourceManager.GetString("Validation_CannotBeEmpty", resourceCulture);
            }
        }
        
        public static string Validation_UtmZoneEmpty {
            get {
                return ResourceManager.GetString("Validation_UtmZoneEmpty", resourceCulture);
            }
        }
        
        public static string Validation_UtmHemisphereInvalid {
            get {
                return ResourceManager.GetString("Validation_UtmHemisphereInvalid", resourceCulture);
            }
        }
        
        public static string Validation_UtmHemisphereRequired {
            get {
                return ResourceManager.GetString("Validation_UtmHemisphereRequired", resourceCulture);
            }
        }
        
        public static string Validation_UtmZoneRange {
            get {
                return ResourceManager.GetString("Validation_UtmZoneRange", resourceCulture);
            }
        }
        
        public static string Validation_UtmZoneRequired {
            get {
                return ResourceManager.GetString("Validation_UtmZoneRequired", resourceCulture);
            }
        }
        
        public static string Validation_EnterAValue {
            get {
                return ResourceManager.GetString("Validation_EnterAValue", resourceCulture);
            }
        }
        
        public static string Validation_PasswordsDontMatch {
            get {
                return ResourceManager.GetString("Validation_PasswordsDontMatch", resourceCulture);
            }
        }
        
        public static string Validation_AttachmentNameEmpty {
            get {
                return ResourceManager.GetString("Validation_AttachmentNameEmpty", resourceCulture);
            }
        }
        
        public static string GeoPoint_CannotSaveWhileAveraging {
            get {
                return ResourceManager.GetString("GeoPoint_CannotSaveWhileAveraging", resourceCulture);
            }
        }
        
        public static string Sequence_UpdateNumberTitle {
            get {
                return ResourceManager.GetString("Sequence_UpdateNumberTitle", resourceCulture);
            }
        }
        
        public static string Sequence_UpdateNumberBodyFormat {
            get {
                return ResourceManager.GetString("Sequence_UpdateNumberBodyFormat", resourceCulture);
            }
        }
        
        public static string Sync_SynchronizingWithCloud {
            get {
                return ResourceManager.GetString("Sync_SynchronizingWithCloud", resourceCulture);
            }
        }
        
        public static string Sync_PullingItemsFormat {
            get {
                return ResourceManager.GetString("Sync_PullingItemsFormat", resourceCulture);
            }
        }
        
        public static string Import_VerifyingImport {
            get {
                return ResourceManager.GetString("Import_VerifyingImport", resourceCulture);
            }
        }
        
        public static string Main_ValidatingLicense {
            get {
                return ResourceManager.GetString("Main_ValidatingLicense", resourceCulture);
            }
        }
        
        public static string Reprojection_Starting {
            get {
                return ResourceManager.GetString("Reprojection_Starting", resourceCulture);
            }
        }
        
        public static string Reprojection_Complete {
            get {
                return ResourceManager.GetString("Reprojection_Complete", resourceCulture);
            }
        }
        
        public static string CaptureSetup_GpsCaptureMethod {
            get {
                return ResourceManager.GetString("CaptureSetup_GpsCaptureMethod", resourceCulture);
            }
        }
        
        public static string Config_CustomKeys {
            get {
                return ResourceManager.GetString("Config_CustomKeys", resourceCulture);
            }
        }
        
        public static string EditTrait_EditField {
            get {
                return ResourceManager.GetString("EditTrait_EditField", resourceCulture);
            }
        }
        
        public static string Config_AllowMultiSelect {
            get {
                return ResourceManager.GetString("Config_AllowMultiSelect", resourceCulture);
            }
        }
        
        public static string Config_UserEditable {
            get {
                return ResourceManager.GetString("Config_UserEditable", resourceCulture);
            }
        }
        
        public static string Config_DateOptions {
            get {
                return ResourceManager.GetString("Config_DateOptions", resourceCulture);
            }
        }
        
        public static string Config_ListItems {
            get {
                return ResourceManager.GetString("Config_ListItems", resourceCulture);
            }
        }
        
        public static string ConditionalAction_SetRecordStyle {
            get {
                return ResourceManager.GetString("ConditionalAction_SetRecordStyle", resourceCulture);
            }
        }
        
        public static string ConditionalAction_Empty {
            get {
                return ResourceManager.GetString("ConditionalAction_Empty", resourceCulture);
            }
        }

        public static string Config_ManageNtripProfiles {
            get {
                return ResourceManager.GetString("Config_ManageNtripProfiles", resourceCulture);
            }
        }

        public static string Config_NtripDiagnosticLog {
            get {
                return ResourceManager.GetString("Config_NtripDiagnosticLog", resourceCulture);
            }
        }

        public static string Validation_InvalidInput {
            get {
                return ResourceManager.GetString("Validation_InvalidInput", resourceCulture);
            }
        }

        public static string Filter_HideCompletedTasks {
            get {
                return ResourceManager.GetString("Filter_HideCompletedTasks", resourceCulture);
            }
        }

        public static string Filter_SavedFilters {
            get {
                return ResourceManager.GetString("Filter_SavedFilters", resourceCulture);
            }
        }

        public static string Filter_NoValuesSelected {
            get {
                return ResourceManager.GetString("Filter_NoValuesSelected", resourceCulture);
            }
        }

        public static string Filter_ValuesSelectedFormat {
            get {
                return ResourceManager.GetString("Filter_ValuesSelectedFormat", resourceCulture);
            }
        }

        public static string Filter_Nested {
            get {
                return ResourceManager.GetString("Filter_Nested", resourceCulture);
            }
        }

        public static string Filter_Or {
            get {
                return ResourceManager.GetString("Filter_Or", resourceCulture);
            }
        }

        public static string Filter_Others {
            get {
                return ResourceManager.GetString("Filter_Others", resourceCulture);
            }
        }

        public static string Search_NoRecordsFound {
            get {
                return ResourceManager.GetString("Search_NoRecordsFound", resourceCulture);
            }
        }

        public static string Search_Refreshing {
            get {
                return ResourceManager.GetString("Search_Refreshing", resourceCulture);
            }
        }

        public static string Search_InProgress {
            get {
                return ResourceManager.GetString("Search_InProgress", resourceCulture);
            }
        }

        public static string ColumnHeader_MagneticHeading {
            get {
                return ResourceManager.GetString("ColumnHeader_MagneticHeading", resourceCulture);
            }
        }

        public static string ColumnHeader_VerticalAccuracy {
            get {
                return ResourceManager.GetString("ColumnHeader_VerticalAccuracy", resourceCulture);
            }
        }

        public static string ColumnHeader_FixType {
            get {
                return ResourceManager.GetString("ColumnHeader_FixType", resourceCulture);
            }
        }

        public static string ColumnHeader_CorrectionAge {
            get {
                return ResourceManager.GetString("ColumnHeader_CorrectionAge", resourceCulture);
            }
        }

        public static string ColumnHeader_NumberOfSatellites {
            get {
                return ResourceManager.GetString("ColumnHeader_NumberOfSatellites", resourceCulture);
            }
        }

        public static string ColumnHeader_AveragedCount {
            get {
                return ResourceManager.GetString("ColumnHeader_AveragedCount", resourceCulture);
            }
        }

        public static string ColumnHeader_GeoidHeight {
            get {
                return ResourceManager.GetString("ColumnHeader_GeoidHeight", resourceCulture);
            }
        }

        public static string ColumnHeader_HeightOffset {
            get {
                return ResourceManager.GetString("ColumnHeader_HeightOffset", resourceCulture);
            }
        }

        public static string ColumnHeader_ProviderName {
            get {
                return ResourceManager.GetString("ColumnHeader_ProviderName", resourceCulture);
            }
        }

        public static string ColumnHeader_ProviderType {
            get {
                return ResourceManager.GetString("ColumnHeader_ProviderType", resourceCulture);
            }
        }

        public static string ColumnHeader_EllipsoidalHeight {
            get {
                return ResourceManager.GetString("ColumnHeader_EllipsoidalHeight", resourceCulture);
            }
        }

        public static string ColumnHeader_GeoidModelName {
            get {
                return ResourceManager.GetString("ColumnHeader_GeoidModelName", resourceCulture);
            }
        }

        public static string ColumnHeader_DifferentialStationId {
            get {
                return ResourceManager.GetString("ColumnHeader_DifferentialStationId", resourceCulture);
            }
        }

        public static string ColumnHeader_CorrectionSource {
            get {
                return ResourceManager.GetString("ColumnHeader_CorrectionSource", resourceCulture);
            }
        }

        public static string ColumnHeader_Srid {
            get {
                return ResourceManager.GetString("ColumnHeader_Srid", resourceCulture);
            }
        }

        public static string ColumnHeader_RawX {
            get {
                return ResourceManager.GetString("ColumnHeader_RawX", resourceCulture);
            }
        }

        public static string ColumnHeader_RawY {
            get {
                return ResourceManager.GetString("ColumnHeader_RawY", resourceCulture);
            }
        }

        public static string ColumnHeader_RawZ {
            get {
                return ResourceManager.GetString("ColumnHeader_RawZ", resourceCulture);
            }
        }

        public static string ColumnHeader_AverageTimeSeconds {
            get {
                return ResourceManager.GetString("ColumnHeader_AverageTimeSeconds", resourceCulture);
            }
        }

        public static string Map_HideLabel {
            get {
                return ResourceManager.GetString("Map_HideLabel", resourceCulture);
            }
        }

        public static string Map_ShowLabel {
            get {
                return ResourceManager.GetString("Map_ShowLabel", resourceCulture);
            }
        }

        public static string RecordTypeTrait_MakeRequired {
            get {
                return ResourceManager.GetString("RecordTypeTrait_MakeRequired", resourceCulture);
            }
        }

        public static string RecordTypeTrait_MakeUnrequired {
            get {
                return ResourceManager.GetString("RecordTypeTrait_MakeUnrequired", resourceCulture);
            }
        }

        public static string RecordTypeTrait_AddToLabel {
            get {
                return ResourceManager.GetString("RecordTypeTrait_AddToLabel", resourceCulture);
            }
        }

        public static string RecordTypeTrait_RemoveFromLabel {
            get {
                return ResourceManager.GetString("RecordTypeTrait_RemoveFromLabel", resourceCulture);
            }
        }

        public static string RecordTypeTrait_Unhide {
            get {
                return ResourceManager.GetString("RecordTypeTrait_Unhide", resourceCulture);
            }
        }

        public static string RecordTypeTrait_ExternalPrefix {
            get {
                return ResourceManager.GetString("RecordTypeTrait_ExternalPrefix", resourceCulture);
            }
        }

        public static string RefLayer_DeleteLocalFile {
            get {
                return ResourceManager.GetString("RefLayer_DeleteLocalFile", resourceCulture);
            }
        }

        public static string RefLayer_CancelDownload {
            get {
                return ResourceManager.GetString("RefLayer_CancelDownload", resourceCulture);
            }
        }

        public static string RefLayer_CancelUpload {
            get {
                return ResourceManager.GetString("RefLayer_CancelUpload", resourceCulture);
            }
        }

        public static string RefLayer_DownloadFromCloud {
            get {
                return ResourceManager.GetString("RefLayer_DownloadFromCloud", resourceCulture);
            }
        }

        public static string RefLayer_DeleteMetadata {
            get {
                return ResourceManager.GetString("RefLayer_DeleteMetadata", resourceCulture);
            }
        }

        public static string RefLayer_SetAsOptional {
            get {
                return ResourceManager.GetString("RefLayer_SetAsOptional", resourceCulture);
            }
        }

        public static string RefLayer_SetAsRequired {
            get {
                return ResourceManager.GetString("RefLayer_SetAsRequired", resourceCulture);
            }
        }

        public static string RefLayer_OpenFileLocation {
            get {
                return ResourceManager.GetString("RefLayer_OpenFileLocation", resourceCulture);
            }
        }

        public static string Home_StarterProject {
            get {
                return ResourceManager.GetString("Home_StarterProject", resourceCulture);
            }
        }

        public static string Home_SampleProjects {
            get {
                return ResourceManager.GetString("Home_SampleProjects", resourceCulture);
            }
        }

        public static string Template_OnlineTemplates {
            get {
                return ResourceManager.GetString("Template_OnlineTemplates", resourceCulture);
            }
        }
    }
}
