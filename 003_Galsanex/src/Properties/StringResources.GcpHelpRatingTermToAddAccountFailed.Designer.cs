namespace Galsanex.Properties {

    public partial class StringResources {

        public static string GcpHelpRatingTerm => ResourceManager.GetString("GcpHelpRatingTerm", resourceCulture);
        public static string GcpHelpRatingDetail => ResourceManager.GetString("GcpHelpRatingDetail", resourceCulture);
        public static string GcpHelpImprovingTerm => ResourceManager.GetString("GcpHelpImprovingTerm", resourceCulture);
        public static string GcpHelpImprovingDetail => ResourceManager.GetString("GcpHelpImprovingDetail", resourceCulture);
        public static string GcpWaitingOnImagePoint => ResourceManager.GetString("GcpWaitingOnImagePoint", resourceCulture);
        public static string GcpOverlayOpacity => ResourceManager.GetString("GcpOverlayOpacity", resourceCulture);
        public static string GcpMapOpensAfterImagePoint => ResourceManager.GetString("GcpMapOpensAfterImagePoint", resourceCulture);
        public static string GcpFitQuality => ResourceManager.GetString("GcpFitQuality", resourceCulture);
        public static string GcpWorstPointPrefix => ResourceManager.GetString("GcpWorstPointPrefix", resourceCulture);
        public static string GcpAffineTransform => ResourceManager.GetString("GcpAffineTransform", resourceCulture);
        public static string GcpRecordsInViewPrefix => ResourceManager.GetString("GcpRecordsInViewPrefix", resourceCulture);
        public static string GcpRecordPickerAll => ResourceManager.GetString("GcpRecordPickerAll", resourceCulture);
        public static string GcpRecordLimitReachedZoomOrSearch => ResourceManager.GetString("GcpRecordLimitReachedZoomOrSearch", resourceCulture);
        public static string GcpCoordinatesCrsFormat => ResourceManager.GetString("GcpCoordinatesCrsFormat", resourceCulture);
        public static string GcpStepImage => ResourceManager.GetString("GcpStepImage", resourceCulture);
        public static string GcpStepReview => ResourceManager.GetString("GcpStepReview", resourceCulture);
        public static string GcpTapMatchingFeatureOnBasemap => ResourceManager.GetString("GcpTapMatchingFeatureOnBasemap", resourceCulture);
        public static string GcpTypeOrPasteLatLon => ResourceManager.GetString("GcpTypeOrPasteLatLon", resourceCulture);
        public static string GcpPickOnMap => ResourceManager.GetString("GcpPickOnMap", resourceCulture);
        public static string GcpEnterCoordinates => ResourceManager.GetString("GcpEnterCoordinates", resourceCulture);
        public static string GcpUseGps => ResourceManager.GetString("GcpUseGps", resourceCulture);
        public static string GcpPickExistingRecord => ResourceManager.GetString("GcpPickExistingRecord", resourceCulture);
        public static string GcpSnapToExistingRecord => ResourceManager.GetString("GcpSnapToExistingRecord", resourceCulture);
        public static string GcpSearchByName => ResourceManager.GetString("GcpSearchByName", resourceCulture);
        public static string GcpRecordLimitReachedSearch => ResourceManager.GetString("GcpRecordLimitReachedSearch", resourceCulture);
        public static string Gnss_Connect => ResourceManager.GetString("Gnss_Connect", resourceCulture);
        public static string Gnss_Disconnect => ResourceManager.GetString("Gnss_Disconnect", resourceCulture);
        public static string GcpGpsFixIndicator => ResourceManager.GetString("GcpGpsFixIndicator", resourceCulture);
        public static string GcpGpsNoFixIndicator => ResourceManager.GetString("GcpGpsNoFixIndicator", resourceCulture);
        public static string GcpImagePendingChip => ResourceManager.GetString("GcpImagePendingChip", resourceCulture);
        public static string GcpImageSetChip => ResourceManager.GetString("GcpImageSetChip", resourceCulture);

        public static string CsvExport_DecimalSeparatorTitle => ResourceManager.GetString("CsvExport_DecimalSeparatorTitle", resourceCulture);
        public static string CsvExport_CadDecimalSeparatorMessageFormat => ResourceManager.GetString("CsvExport_CadDecimalSeparatorMessageFormat", resourceCulture);
        public static string CsvExport_CommaDelimiterDecimalSeparatorMessageFormat => ResourceManager.GetString("CsvExport_CommaDelimiterDecimalSeparatorMessageFormat", resourceCulture);
        public static string CsvExport_UseDotSeparatorAction => ResourceManager.GetString("CsvExport_UseDotSeparatorAction", resourceCulture);
        public static string CsvExport_KeepSeparatorActionFormat => ResourceManager.GetString("CsvExport_KeepSeparatorActionFormat", resourceCulture);
        public static string TemplateDesigner_DiscardNewTemplate => ResourceManager.GetString("TemplateDesigner_DiscardNewTemplate", resourceCulture);
        public static string Gnss_ConnectManageGps => ResourceManager.GetString("Gnss_ConnectManageGps", resourceCulture);
        public static string Units_Feet => ResourceManager.GetString("Units_Feet", resourceCulture);
        public static string Units_Yard => ResourceManager.GetString("Units_Yard", resourceCulture);
        public static string Units_Mile => ResourceManager.GetString("Units_Mile", resourceCulture);
        public static string Units_Meter => ResourceManager.GetString("Units_Meter", resourceCulture);
        public static string Units_Kilometer => ResourceManager.GetString("Units_Kilometer", resourceCulture);
        public static string Units_Imperial => ResourceManager.GetString("Units_Imperial", resourceCulture);
        public static string Units_Metric => ResourceManager.GetString("Units_Metric", resourceCulture);
        public static string ProjectFolder_Home => ResourceManager.GetString("ProjectFolder_Home", resourceCulture);
        public static string Fields => ResourceManager.GetString("Fields", resourceCulture);
        public static string Relationships => ResourceManager.GetString("Relationships", resourceCulture);
        public static string Logic => ResourceManager.GetString("Logic", resourceCulture);
        public static string DataType_All => ResourceManager.GetString("DataType_All", resourceCulture);
        public static string DataType_Standard => ResourceManager.GetString("DataType_Standard", resourceCulture);
        public static string DataType_Text => ResourceManager.GetString("DataType_Text", resourceCulture);
        public static string DataType_Numeric => ResourceManager.GetString("DataType_Numeric", resourceCulture);
        public static string DataType_DateTime => ResourceManager.GetString("DataType_DateTime", resourceCulture);
        public static string DataType_GeoSpatial => ResourceManager.GetString("DataType_GeoSpatial", resourceCulture);
        public static string DataType_Advanced => ResourceManager.GetString("DataType_Advanced", resourceCulture);
        public static string EditRecordType_NoFieldsConfigured => ResourceManager.GetString("EditRecordType_NoFieldsConfigured", resourceCulture);
        public static string EditRecordType_NoTabsConfigured => ResourceManager.GetString("EditRecordType_NoTabsConfigured", resourceCulture);
        public static string EditRecordType_NoRelationshipsConfigured => ResourceManager.GetString("EditRecordType_NoRelationshipsConfigured", resourceCulture);
        public static string EditRecordType_NoLogicConfigured => ResourceManager.GetString("EditRecordType_NoLogicConfigured", resourceCulture);
        public static string EditRecordType_NoItems => ResourceManager.GetString("EditRecordType_NoItems", resourceCulture);
        public static string IconCategory_All => ResourceManager.GetString("IconCategory_All", resourceCulture);
        public static string IconCategory_General => ResourceManager.GetString("IconCategory_General", resourceCulture);
        public static string IconCategory_Utilities => ResourceManager.GetString("IconCategory_Utilities", resourceCulture);
        public static string IconCategory_Irrigation => ResourceManager.GetString("IconCategory_Irrigation", resourceCulture);
        public static string IconCategory_Agriculture => ResourceManager.GetString("IconCategory_Agriculture", resourceCulture);
        public static string IconCategory_NaturalResources => ResourceManager.GetString("IconCategory_NaturalResources", resourceCulture);
        public static string IconCategory_AlphaNumeric => ResourceManager.GetString("IconCategory_AlphaNumeric", resourceCulture);
        public static string ProjectDetails => ResourceManager.GetString("ProjectDetails", resourceCulture);
        public static string GcpMethodPickOnMapDescription => ResourceManager.GetString("GcpMethodPickOnMapDescription", resourceCulture);
        public static string GcpMethodEnterCoordinatesDescription => ResourceManager.GetString("GcpMethodEnterCoordinatesDescription", resourceCulture);
        public static string GcpMethodUseGpsDescription => ResourceManager.GetString("GcpMethodUseGpsDescription", resourceCulture);
        public static string GcpMethodPickRecordDescription => ResourceManager.GetString("GcpMethodPickRecordDescription", resourceCulture);
        public static string NewTrait_AddFieldToFormat => ResourceManager.GetString("NewTrait_AddFieldToFormat", resourceCulture);
        public static string DxfImport_CrsHighConfidenceFormat => ResourceManager.GetString("DxfImport_CrsHighConfidenceFormat", resourceCulture);
        public static string DxfImport_CrsMediumConfidenceFormat => ResourceManager.GetString("DxfImport_CrsMediumConfidenceFormat", resourceCulture);
        public static string DxfImport_CrsLowConfidenceFormat => ResourceManager.GetString("DxfImport_CrsLowConfidenceFormat", resourceCulture);
        public static string DxfImport_CrsUnknown => ResourceManager.GetString("DxfImport_CrsUnknown", resourceCulture);
        public static string Import_ConfirmCoordinateSystem => ResourceManager.GetString("Import_ConfirmCoordinateSystem", resourceCulture);

        public static string TemplateCascade_OfflineTitle => ResourceManager.GetString("TemplateCascade_OfflineTitle", resourceCulture);
        public static string TemplateCascade_OfflineMessage => ResourceManager.GetString("TemplateCascade_OfflineMessage", resourceCulture);
        public static string TemplateCascade_PreviewFailedMessage => ResourceManager.GetString("TemplateCascade_PreviewFailedMessage", resourceCulture);
        public static string TemplateCascade_ConfirmTitle => ResourceManager.GetString("TemplateCascade_ConfirmTitle", resourceCulture);
        public static string TemplateCascade_DeleteInAllConsumers => ResourceManager.GetString("TemplateCascade_DeleteInAllConsumers", resourceCulture);
        public static string TemplateCascade_DeleteFailedMessage => ResourceManager.GetString("TemplateCascade_DeleteFailedMessage", resourceCulture);
        public static string TemplateCascade_ImpactMessageFormat => ResourceManager.GetString("TemplateCascade_ImpactMessageFormat", resourceCulture);
        public static string Import_MultipleLatitudeCandidatesFormat => ResourceManager.GetString("Import_MultipleLatitudeCandidatesFormat", resourceCulture);
        public static string Import_MultipleLongitudeCandidatesFormat => ResourceManager.GetString("Import_MultipleLongitudeCandidatesFormat", resourceCulture);
        public static string Import_CoordinateCandidatesHint => ResourceManager.GetString("Import_CoordinateCandidatesHint", resourceCulture);
        public static string Import_ReadingGeometryForPreview => ResourceManager.GetString("Import_ReadingGeometryForPreview", resourceCulture);
        public static string Import_AllGeometryFailedHint => ResourceManager.GetString("Import_AllGeometryFailedHint", resourceCulture);
        public static string Import_MismatchHintNotGeographic => ResourceManager.GetString("Import_MismatchHintNotGeographic", resourceCulture);
        public static string Import_MismatchHintLooksGeographic => ResourceManager.GetString("Import_MismatchHintLooksGeographic", resourceCulture);
        public static string Import_MismatchHintNearGlobal => ResourceManager.GetString("Import_MismatchHintNearGlobal", resourceCulture);
        public static string ImportPreview_ConfirmCrsTitle => ResourceManager.GetString("ImportPreview_ConfirmCrsTitle", resourceCulture);
        public static string SpatialRef_MustBeGeographicOrProjected => ResourceManager.GetString("SpatialRef_MustBeGeographicOrProjected", resourceCulture);
        public static string SpatialRef_GlobalWgs84 => ResourceManager.GetString("SpatialRef_GlobalWgs84", resourceCulture);
        public static string Import_MismatchHintOutsideAreaFormat => ResourceManager.GetString("Import_MismatchHintOutsideAreaFormat", resourceCulture);
        public static string Import_MismatchHintOutsideNamedAreaFormat => ResourceManager.GetString("Import_MismatchHintOutsideNamedAreaFormat", resourceCulture);
        public static string ImportPreview_CaptionOutlineFormat => ResourceManager.GetString("ImportPreview_CaptionOutlineFormat", resourceCulture);
        public static string ImportPreview_CaptionFormat => ResourceManager.GetString("ImportPreview_CaptionFormat", resourceCulture);

        public static string ConditionalActionType_Show => ResourceManager.GetString("ConditionalActionType_Show", resourceCulture);
        public static string ConditionalActionType_Hide => ResourceManager.GetString("ConditionalActionType_Hide", resourceCulture);
        public static string ConditionalActionType_SetValue => ResourceManager.GetString("ConditionalActionType_SetValue", resourceCulture);
        public static string ConditionalActionType_MakeRequired => ResourceManager.GetString("ConditionalActionType_MakeRequired", resourceCulture);
        public static string ConditionalActionType_MakeUnrequired => ResourceManager.GetString("ConditionalActionType_MakeUnrequired", resourceCulture);
        public static string ConditionalActionType_SetStyle => ResourceManager.GetString("ConditionalActionType_SetStyle", resourceCulture);
        public static string ConditionalActionType_ClearStyle => ResourceManager.GetString("ConditionalActionType_ClearStyle", resourceCulture);

        public static string ConditionalAction_ShowFieldFormat => ResourceManager.GetString("ConditionalAction_ShowFieldFormat", resourceCulture);
        public static string ConditionalAction_HideFieldFormat => ResourceManager.GetString("ConditionalAction_HideFieldFormat", resourceCulture);
        public static string ConditionalAction_ShowSubsectionFormat => ResourceManager.GetString("ConditionalAction_ShowSubsectionFormat", resourceCulture);
        public static string ConditionalAction_HideSubsectionFormat => ResourceManager.GetString("ConditionalAction_HideSubsectionFormat", resourceCulture);
        public static string ConditionalAction_SetValueFormat => ResourceManager.GetString("ConditionalAction_SetValueFormat", resourceCulture);
        public static string ConditionalAction_MakeRequiredFormat => ResourceManager.GetString("ConditionalAction_MakeRequiredFormat", resourceCulture);
        public static string ConditionalAction_MakeUnrequiredFormat => ResourceManager.GetString("ConditionalAction_MakeUnrequiredFormat", resourceCulture);
        public static string ConditionalAction_GenericFieldFormat => ResourceManager.GetString("ConditionalAction_GenericFieldFormat", resourceCulture);
        public static string ConditionalAction_ClearRecordStyle => ResourceManager.GetString("ConditionalAction_ClearRecordStyle", resourceCulture);

        public static string GisExtensions_VertexFormat => ResourceManager.GetString("GisExtensions_VertexFormat", resourceCulture);

        public static string Search_RecordCountVisibleFormat => ResourceManager.GetString("Search_RecordCountVisibleFormat", resourceCulture);
        public static string Search_RecordCountLimitFormat => ResourceManager.GetString("Search_RecordCountLimitFormat", resourceCulture);
        public static string Search_NoRecordsCount => ResourceManager.GetString("Search_NoRecordsCount", resourceCulture);

        public static string Related_LinkedRecordFormat => ResourceManager.GetString("Related_LinkedRecordFormat", resourceCulture);
        public static string Related_LinkedRecordsFormat => ResourceManager.GetString("Related_LinkedRecordsFormat", resourceCulture);
        public static string Related_AddLink => ResourceManager.GetString("Related_AddLink", resourceCulture);
        public static string RelatedTable_AddRecordFormat => ResourceManager.GetString("RelatedTable_AddRecordFormat", resourceCulture);
        public static string RelatedTable_AddRecord => ResourceManager.GetString("RelatedTable_AddRecord", resourceCulture);
        public static string RelatedTable_RelatedRecordFormat => ResourceManager.GetString("RelatedTable_RelatedRecordFormat", resourceCulture);
        public static string RelatedTable_RelatedRecordsFormat => ResourceManager.GetString("RelatedTable_RelatedRecordsFormat", resourceCulture);

        public static string RelatedRecord_FailedToDeleteSingleFormat => ResourceManager.GetString("RelatedRecord_FailedToDeleteSingleFormat", resourceCulture);
        public static string RelatedRecord_FailedToDeleteMultipleFormat => ResourceManager.GetString("RelatedRecord_FailedToDeleteMultipleFormat", resourceCulture);

        public static string Recurrence_SummaryHourlyFormat => ResourceManager.GetString("Recurrence_SummaryHourlyFormat", resourceCulture);
        public static string Recurrence_SummaryDailyFormat => ResourceManager.GetString("Recurrence_SummaryDailyFormat", resourceCulture);
        public static string Recurrence_SummaryWeeklyFormat => ResourceManager.GetString("Recurrence_SummaryWeeklyFormat", resourceCulture);
        public static string Recurrence_SummaryMonthlyFormat => ResourceManager.GetString("Recurrence_SummaryMonthlyFormat", resourceCulture);
        public static string Recurrence_SummaryYearlyFormat => ResourceManager.GetString("Recurrence_SummaryYearlyFormat", resourceCulture);
        public static string Recurrence_DefaultUntilFormat => ResourceManager.GetString("Recurrence_DefaultUntilFormat", resourceCulture);
        public static string Recurrence_EndNotSet => ResourceManager.GetString("Recurrence_EndNotSet", resourceCulture);
        public static string Recurrence_TimeUntilTimeFormat => ResourceManager.GetString("Recurrence_TimeUntilTimeFormat", resourceCulture);
        public static string Recurrence_TimesUntilTimeFormat => ResourceManager.GetString("Recurrence_TimesUntilTimeFormat", resourceCulture);
        public static string Recurrence_TimeUntilDateTimeFormat => ResourceManager.GetString("Recurrence_TimeUntilDateTimeFormat", resourceCulture);
        public static string Recurrence_TimesUntilDateTimeFormat => ResourceManager.GetString("Recurrence_TimesUntilDateTimeFormat", resourceCulture);

        public static string Filter_RecordIds => ResourceManager.GetString("Filter_RecordIds", resourceCulture);
        public static string Filtering_ConfirmDeleteReportTemplate => ResourceManager.GetString("Filtering_ConfirmDeleteReportTemplate", resourceCulture);

        public static string Filter_IsEmptyFormat => ResourceManager.GetString("Filter_IsEmptyFormat", resourceCulture);

        public static string ProjectSetup_SyncedFromMasterTemplateFormat => ResourceManager.GetString("ProjectSetup_SyncedFromMasterTemplateFormat", resourceCulture);
        public static string ProjectSetup_SyncedFromMasterTemplate => ResourceManager.GetString("ProjectSetup_SyncedFromMasterTemplate", resourceCulture);

        public static string Wizard_NewTab => ResourceManager.GetString("Wizard_NewTab", resourceCulture);

        public static string RecordList_PastDueFormat => ResourceManager.GetString("RecordList_PastDueFormat", resourceCulture);

        public static string EditRecord_MissingFieldNamePlaceholder => ResourceManager.GetString("EditRecord_MissingFieldNamePlaceholder", resourceCulture);

        public static string BooleanOption_PositiveOption => ResourceManager.GetString("BooleanOption_PositiveOption", resourceCulture);
        public static string BooleanOption_NegativeOption => ResourceManager.GetString("BooleanOption_NegativeOption", resourceCulture);
        public static string PositionRejectedDueToNoPosition => ResourceManager.GetString("PositionRejectedDueToNoPosition", resourceCulture);

        public static string ReferenceLayer_ImportPickerTitle => ResourceManager.GetString("ReferenceLayer_ImportPickerTitle", resourceCulture);

        public static string CsvSetup_Comma => ResourceManager.GetString("CsvSetup_Comma", resourceCulture);
        public static string CsvSetup_Space => ResourceManager.GetString("CsvSetup_Space", resourceCulture);
        public static string CsvSetup_Tab => ResourceManager.GetString("CsvSetup_Tab", resourceCulture);
        public static string CsvSetup_RecordName => ResourceManager.GetString("CsvSetup_RecordName", resourceCulture);

        public static string LocationHud_ElevationUnavailable => ResourceManager.GetString("LocationHud_ElevationUnavailable", resourceCulture);

        public static string LicenseStatus_Valid => ResourceManager.GetString("LicenseStatus_Valid", resourceCulture);
        public static string LicenseStatus_Revoked => ResourceManager.GetString("LicenseStatus_Revoked", resourceCulture);
        public static string LicenseStatus_Expired => ResourceManager.GetString("LicenseStatus_Expired", resourceCulture);
        public static string LicenseStatus_Perpetual => ResourceManager.GetString("LicenseStatus_Perpetual", resourceCulture);
        public static string LicenseStatus_Trial => ResourceManager.GetString("LicenseStatus_Trial", resourceCulture);
        public static string LicenseAssignment_StatusUntilFormat => ResourceManager.GetString("LicenseAssignment_StatusUntilFormat", resourceCulture);
        public static string LicenseAssignment_StatusOnFormat => ResourceManager.GetString("LicenseAssignment_StatusOnFormat", resourceCulture);

        public static string License_ProductNameGalsanex => ResourceManager.GetString("License_ProductNameGalsanex", resourceCulture);
        public static string License_ProductNameJuniperRtk => ResourceManager.GetString("License_ProductNameJuniperRtk", resourceCulture);
        public static string License_ProductNameMirus => ResourceManager.GetString("License_ProductNameMirus", resourceCulture);
        public static string License_ProductNameGeode => ResourceManager.GetString("License_ProductNameGeode", resourceCulture);
    

        public static string AccountAddedTitle => ResourceManager.GetString("AccountAddedTitle", resourceCulture);
        public static string CancellingMessage => ResourceManager.GetString("CancellingMessage", resourceCulture);
        public static string ConditionalLogic_DeleteTraitFilterAction => ResourceManager.GetString("ConditionalLogic_DeleteTraitFilterAction", resourceCulture);
        public static string ConditionalLogic_DeleteTraitFilterFormat => ResourceManager.GetString("ConditionalLogic_DeleteTraitFilterFormat", resourceCulture);
        public static string ConditionalLogic_DeleteTraitFilterTitleFormat => ResourceManager.GetString("ConditionalLogic_DeleteTraitFilterTitleFormat", resourceCulture);
        public static string DefaultValueHeader => ResourceManager.GetString("DefaultValueHeader", resourceCulture);
        public static string DefaultValueStrategy_Description_OnNew => ResourceManager.GetString("DefaultValueStrategy_Description_OnNew", resourceCulture);
        public static string DefaultValueStrategy_OnNew => ResourceManager.GetString("DefaultValueStrategy_OnNew", resourceCulture);
        public static string Documentation_DeleteColumnTitle => ResourceManager.GetString("Documentation_DeleteColumnTitle", resourceCulture);
        public static string EditRecordType_ClickToAddStyles => ResourceManager.GetString("EditRecordType_ClickToAddStyles", resourceCulture);
        public static string EditRecord_LoadValueError => ResourceManager.GetString("EditRecord_LoadValueError", resourceCulture);
        public static string GcpGeoreferencingRequired => ResourceManager.GetString("GcpGeoreferencingRequired", resourceCulture);
        public static string GeneralUnableToAccessStorageWithRetry => ResourceManager.GetString("GeneralUnableToAccessStorageWithRetry", resourceCulture);
        public static string Later => ResourceManager.GetString("Later", resourceCulture);
        public static string LicenseAssignment_FailedToActivateLicense => ResourceManager.GetString("LicenseAssignment_FailedToActivateLicense", resourceCulture);
        public static string License_NoAccessAvailable => ResourceManager.GetString("License_NoAccessAvailable", resourceCulture);
        public static string License_NoAccessMessage => ResourceManager.GetString("License_NoAccessMessage", resourceCulture);
        public static string NotSupportedCaption => ResourceManager.GetString("NotSupportedCaption", resourceCulture);
        public static string Operation_IsFailed => ResourceManager.GetString("Operation_IsFailed", resourceCulture);
        public static string Operation_UpdateFailed => ResourceManager.GetString("Operation_UpdateFailed", resourceCulture);
        public static string PasswordResetProvideAccountNameMessage => ResourceManager.GetString("PasswordResetProvideAccountNameMessage", resourceCulture);
        public static string PasswordResetProvidePasswordMessage => ResourceManager.GetString("PasswordResetProvidePasswordMessage", resourceCulture);
        public static string PasswordResetProvideTokenMessage => ResourceManager.GetString("PasswordResetProvideTokenMessage", resourceCulture);
        public static string ProjectNameWhitespaceValidationMessage => ResourceManager.GetString("ProjectNameWhitespaceValidationMessage", resourceCulture);
        public static string Project_FailedToUpdate => ResourceManager.GetString("Project_FailedToUpdate", resourceCulture);
        public static string Project_FailedToUpdateCloud => ResourceManager.GetString("Project_FailedToUpdateCloud", resourceCulture);
        public static string RecordTypeTrait_KeepDataInFormFormat => ResourceManager.GetString("RecordTypeTrait_KeepDataInFormFormat", resourceCulture);
        public static string RecordTypeTrait_RemoveDataFormat => ResourceManager.GetString("RecordTypeTrait_RemoveDataFormat", resourceCulture);
        public static string RecordTypeTrait_RetainDataFormat => ResourceManager.GetString("RecordTypeTrait_RetainDataFormat", resourceCulture);
        public static string ReferenceLayerCacheFolderBeingUsed => ResourceManager.GetString("ReferenceLayerCacheFolderBeingUsed", resourceCulture);
        public static string ReferenceLayer_ConfirmDeleteFromDevice => ResourceManager.GetString("ReferenceLayer_ConfirmDeleteFromDevice", resourceCulture);
        public static string ReferenceLayer_CreatingReferenceLayer => ResourceManager.GetString("ReferenceLayer_CreatingReferenceLayer", resourceCulture);
        public static string ReferenceLayer_Download_Complete => ResourceManager.GetString("ReferenceLayer_Download_Complete", resourceCulture);
        public static string ReferenceLayer_InvalidMd5Warning => ResourceManager.GetString("ReferenceLayer_InvalidMd5Warning", resourceCulture);
        public static string ReferenceLayer_OutdatedVersion_Message => ResourceManager.GetString("ReferenceLayer_OutdatedVersion_Message", resourceCulture);
        public static string ReferenceLayer_PromptUserOfProjectWorkspaceOverUse => ResourceManager.GetString("ReferenceLayer_PromptUserOfProjectWorkspaceOverUse", resourceCulture);
        public static string ReferenceLayer_ReferenceLayerRequired => ResourceManager.GetString("ReferenceLayer_ReferenceLayerRequired", resourceCulture);
        public static string ReferenceLayer_RenderingPdf => ResourceManager.GetString("ReferenceLayer_RenderingPdf", resourceCulture);
        public static string ReferenceLayer_Required => ResourceManager.GetString("ReferenceLayer_Required", resourceCulture);
        public static string ReferenceLayer_UploadErrorMessage => ResourceManager.GetString("ReferenceLayer_UploadErrorMessage", resourceCulture);
        public static string ReferenceLayer_UploadFile => ResourceManager.GetString("ReferenceLayer_UploadFile", resourceCulture);
        public static string ReferenceLayer_UserConfirmsUploadAsLowPriority => ResourceManager.GetString("ReferenceLayer_UserConfirmsUploadAsLowPriority", resourceCulture);
        public static string ReferenceLayer_YesDeleteFromDevice => ResourceManager.GetString("ReferenceLayer_YesDeleteFromDevice", resourceCulture);
        public static string Report_Generating => ResourceManager.GetString("Report_Generating", resourceCulture);
        public static string Report_RelatedRecordsCreate => ResourceManager.GetString("Report_RelatedRecordsCreate", resourceCulture);
        public static string Report_UnsupportedMessageFormat => ResourceManager.GetString("Report_UnsupportedMessageFormat", resourceCulture);
        public static string TemplateDesigner_DeleteRecordTypeQuestion => ResourceManager.GetString("TemplateDesigner_DeleteRecordTypeQuestion", resourceCulture);
        public static string TemplateDesigner_DeleteRecordsWarning => ResourceManager.GetString("TemplateDesigner_DeleteRecordsWarning", resourceCulture);
        public static string UserAccount_AccountAddedMessage => ResourceManager.GetString("UserAccount_AccountAddedMessage", resourceCulture);
        public static string UserAccount_AddAccountCanceled => ResourceManager.GetString("UserAccount_AddAccountCanceled", resourceCulture);
        public static string UserAccount_AddAccountFailed => ResourceManager.GetString("UserAccount_AddAccountFailed", resourceCulture);
    }
}
