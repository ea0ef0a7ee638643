/*
 * Hands the view factory one entry per screen: each Register call pairs a logic type, used as the
 * key, with a view type and a parameterless lambda that builds that view. The class keeps no state
 * of its own. Everything it registers goes into the IViewFactory passed to RegisterViews, and none
 * of these pairs reaches that factory until RegisterViews is called on it. Most keys are concrete
 * classes from Galsanex.ViewModel, and a few are interfaces or come from the shared Mvvm library.
 * Those Mvvm names are written with global:: because, inside the DorneBex namespace, a bare Mvvm
 * would bind to DorneBex.Mvvm.
 */
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;

#nullable enable

namespace DorneBex.CodeGen;
#pragma warning disable

/// <summary>
/// Maps each screen logic type to a factory that builds its window or control, so the interface can
/// open the view for a given logic type without referring to the view classes itself.
/// </summary>
public sealed class GalsanexViewRegisterer : IViewRegisterer
{
	/// <summary>
	/// Runs each registration in the order listed, and each lambda creates a new view every time it
	/// is called, so no view instance is shared between openings.
	/// </summary>
	public void RegisterViews(IViewFactory factory)
	{
	// Each entry names the view type twice, once as the second type argument and once in the new
	// expression, so renaming or moving a view means changing both. Every view listed also needs
	// an accessible parameterless constructor for its lambda to compile.
	factory.Register<Galsanex.ViewModel.AboutViewModel, Galsanex.Wpf.Views.AboutView>(() => new Galsanex.Wpf.Views.AboutView());
	// The entries run in alphabetical order of the view's full name, namespace included, which is
	// why a FormDesign view follows the Filtering ones further down. The Import entries are the
	// one place where that order is not kept, so place a new pair by its view name.
	factory.Register<Galsanex.ViewModel.AddDatabaseViewModel, Galsanex.Wpf.Views.AddDatabaseView>(() => new Galsanex.Wpf.Views.AddDatabaseView());
	// No lambda receives or sets the logic object. Connecting the new view to its logic is
	// therefore not done here and is left to whatever code runs the lambda.
	factory.Register<Galsanex.ViewModel.AddTemplateViewModel, Galsanex.Wpf.Views.AddTemplateView>(() => new Galsanex.Wpf.Views.AddTemplateView());
	factory.Register<Galsanex.ViewModel.ApplicationPreferencesViewModel, Galsanex.Wpf.Views.ApplicationPreferencesView>(() => new Galsanex.Wpf.Views.ApplicationPreferencesView());
	factory.Register<Galsanex.ViewModel.CaptureSetupViewModel, Galsanex.Wpf.Views.CaptureSetupView>(() => new Galsanex.Wpf.Views.CaptureSetupView());
	factory.Register<Galsanex.ViewModel.ColorPickerViewModel, Galsanex.Wpf.Views.ColorPickerView>(() => new Galsanex.Wpf.Views.ColorPickerView());
	factory.Register<Galsanex.ViewModel.ColumnSelectorViewModel, Galsanex.Wpf.Views.ColumnSelectorView>(() => new Galsanex.Wpf.Views.ColumnSelectorView());
	// The three Ntrip profile screens (edit, manage and test) each get their own key. For them the
	// Configuration namespace appears on both the logic side and the view side, unlike the Map
	// entries further down.
	factory.Register<Galsanex.ViewModel.Configuration.EditNtripProfileScreenViewModel, Galsanex.Wpf.Views.Configuration.EditNtripProfileScreenView>(() => new Galsanex.Wpf.Views.Configuration.EditNtripProfileScreenView());
	factory.Register<Galsanex.ViewModel.Configuration.ManageGeoidsViewModel, Galsanex.Wpf.Views.Configuration.ManageGeoidsView>(() => new Galsanex.Wpf.Views.Configuration.ManageGeoidsView());
	factory.Register<Galsanex.ViewModel.Configuration.ManageNtripProfilesScreenViewModel, Galsanex.Wpf.Views.Configuration.ManageNtripProfilesScreenView>(() => new Galsanex.Wpf.Views.Configuration.ManageNtripProfilesScreenView());
	factory.Register<Galsanex.ViewModel.Configuration.SpatialReferenceSearchViewModel, Galsanex.Wpf.Views.Configuration.SpatialReferenceSearchView>(() => new Galsanex.Wpf.Views.Configuration.SpatialReferenceSearchView());
	factory.Register<Galsanex.ViewModel.Configuration.TestNtripScreenViewModel, Galsanex.Wpf.Views.Configuration.TestNtripScreenView>(() => new Galsanex.Wpf.Views.Configuration.TestNtripScreenView());
	factory.Register<Galsanex.ViewModel.CustomKeyConfigurationViewModel, Galsanex.Wpf.Views.CustomKeyConfigurationView>(() => new Galsanex.Wpf.Views.CustomKeyConfigurationView());
	factory.Register<Galsanex.ViewModel.EditProjectPositionViewModel, Galsanex.Wpf.Views.EditProjectPositionView>(() => new Galsanex.Wpf.Views.EditProjectPositionView());
	// EditRecordTypeViewModel and EditRecordViewModel are separate keys with separate views, and
	// their names differ by one word, so check which one a change is meant for.
	factory.Register<Galsanex.ViewModel.EditRecordTypeViewModel, Galsanex.Wpf.Views.EditRecordTypeView>(() => new Galsanex.Wpf.Views.EditRecordTypeView());
	factory.Register<Galsanex.ViewModel.EditRecordViewModel, Galsanex.Wpf.Views.EditRecordView>(() => new Galsanex.Wpf.Views.EditRecordView());
	// Likewise, the reference layer style editor and the reference layer editor are two distinct
	// pairs, each building its own view.
	factory.Register<Galsanex.ViewModel.EditReferenceLayerStyleViewModel, Galsanex.Wpf.Views.EditReferenceLayerStyleView>(() => new Galsanex.Wpf.Views.EditReferenceLayerStyleView());
	factory.Register<Galsanex.ViewModel.EditReferenceLayerViewModel, Galsanex.Wpf.Views.EditReferenceLayerView>(() => new Galsanex.Wpf.Views.EditReferenceLayerView());
	factory.Register<Galsanex.ViewModel.EditStyleViewModel, Galsanex.Wpf.Views.EditStyleView>(() => new Galsanex.Wpf.Views.EditStyleView());
	factory.Register<Galsanex.ViewModel.EditTemplateDetailsViewModel, Galsanex.Wpf.Views.EditTemplateDetailsView>(() => new Galsanex.Wpf.Views.EditTemplateDetailsView());
	// EditTraitScreenViewModel and RecordTypeSelectorViewModel are shown by their screen views (IWinView);
	// the factory takes one view per view model, so EditControlView and RecordTypeSelectorControl are not registered.
	factory.Register<Galsanex.ViewModel.EditTraitScreenViewModel, Galsanex.Wpf.Views.EditTraitScreenView>(() => new Galsanex.Wpf.Views.EditTraitScreenView());
	factory.Register<Galsanex.ViewModel.ExportOptionsViewModel, Galsanex.Wpf.Views.ExportOptionsView>(() => new Galsanex.Wpf.Views.ExportOptionsView());
	// All three filtering screens keep the Filtering namespace on both the logic side and the view
	// side.
	factory.Register<Galsanex.ViewModel.Filtering.FilterOptionsViewModel, Galsanex.Wpf.Views.Filtering.FilterOptionsView>(() => new Galsanex.Wpf.Views.Filtering.FilterOptionsView());
	factory.Register<Galsanex.ViewModel.Filtering.SaveFilterViewModel, Galsanex.Wpf.Views.Filtering.SaveFilterView>(() => new Galsanex.Wpf.Views.Filtering.SaveFilterView());
	factory.Register<Galsanex.ViewModel.Filtering.TraitFilterEditorViewModel, Galsanex.Wpf.Views.Filtering.TraitFilterEditorView>(() => new Galsanex.Wpf.Views.Filtering.TraitFilterEditorView());
	// NewSubsectionTabViewModel sits in the root logic namespace while its view lives under
	// FormDesign, so the namespaces of the two halves of a pair need not match.
	factory.Register<Galsanex.ViewModel.NewSubsectionTabViewModel, Galsanex.Wpf.Views.FormDesign.NewSubsectionTabView>(() => new Galsanex.Wpf.Views.FormDesign.NewSubsectionTabView());
	// The condition editor logic lives two levels down, in RecordTypeDesign.Conditions, yet its
	// view sits directly in FormDesign beside the wizard view registered next.
	factory.Register<Galsanex.ViewModel.RecordTypeDesign.Conditions.RecordTypeConditionEditorViewModel, Galsanex.Wpf.Views.FormDesign.RecordTypeConditionEditorView>(() => new Galsanex.Wpf.Views.FormDesign.RecordTypeConditionEditorView());
	// The record type creation wizard is a different key from NewRecordTypeViewModel further down,
	// and each opens its own view.
	factory.Register<Galsanex.ViewModel.RecordTypeDesign.RecordTypeCreationWizardViewModel, Galsanex.Wpf.Views.FormDesign.RecordTypeCreationWizardView>(() => new Galsanex.Wpf.Views.FormDesign.RecordTypeCreationWizardView());
	factory.Register<Galsanex.ViewModel.GenerateQuickReportViewModel, Galsanex.Wpf.Views.GenerateQuickReportView>(() => new Galsanex.Wpf.Views.GenerateQuickReportView());
	factory.Register<Galsanex.ViewModel.Georeferencing.GeoreferenceImageViewModel, Galsanex.Wpf.Views.Georeferencing.GeoreferenceImageView>(() => new Galsanex.Wpf.Views.Georeferencing.GeoreferenceImageView());
	factory.Register<Galsanex.ViewModel.GnssConfigurationViewModel, Galsanex.Wpf.Views.GnssConfigurationView>(() => new Galsanex.Wpf.Views.GnssConfigurationView());
	// HomeScreenViewModel and StartScreenViewModel, registered further down, are different keys,
	// so each resolves to its own view.
	factory.Register<Galsanex.ViewModel.HomeScreenViewModel, Galsanex.Wpf.Views.HomeScreenView>(() => new Galsanex.Wpf.Views.HomeScreenView());
	factory.Register<Galsanex.ViewModel.IconPickerViewModel, Galsanex.Wpf.Views.IconPickerView>(() => new Galsanex.Wpf.Views.IconPickerView());
	// The logic type is in the Map namespace but the view is in the root Views namespace. Moving
	// either type means updating this line by hand.
	factory.Register<Galsanex.ViewModel.Map.ImportLayerViewModel, Galsanex.Wpf.Views.ImportLayerView>(() => new Galsanex.Wpf.Views.ImportLayerView());
	// The import entries break the alphabetical order of the view names. ImportPreviewView in the
	// root namespace comes before the two views under Views.Import, whose logic types are
	// themselves in the root logic namespace.
	factory.Register<Galsanex.ViewModel.ImportPreviewViewModel, Galsanex.Wpf.Views.ImportPreviewView>(() => new Galsanex.Wpf.Views.ImportPreviewView());
	factory.Register<Galsanex.ViewModel.ImportFlowViewModel, Galsanex.Wpf.Views.Import.ImportFlowView>(() => new Galsanex.Wpf.Views.Import.ImportFlowView());
	factory.Register<Galsanex.ViewModel.ImportViewModel, Galsanex.Wpf.Views.Import.ImportView>(() => new Galsanex.Wpf.Views.Import.ImportView());
	factory.Register<Galsanex.ViewModel.InviteUsersToProjectViewModel, Galsanex.Wpf.Views.InviteUsersToProjectView>(() => new Galsanex.Wpf.Views.InviteUsersToProjectView());
	factory.Register<Galsanex.ViewModel.LicenseAssignmentDetailsViewModel, Galsanex.Wpf.Views.LicenseAssignmentDetailsView>(() => new Galsanex.Wpf.Views.LicenseAssignmentDetailsView());
	// SelectDeviceViewModel is in the root logic namespace while its view is under Licensing,
	// unlike LicenseAssignmentDetailsView just above, which stays in the root Views namespace.
	factory.Register<Galsanex.ViewModel.SelectDeviceViewModel, Galsanex.Wpf.Views.Licensing.SelectDeviceView>(() => new Galsanex.Wpf.Views.Licensing.SelectDeviceView());
	factory.Register<Galsanex.ViewModel.LocationSourceSettingsViewModel, Galsanex.Wpf.Views.LocationSourceSettingsView>(() => new Galsanex.Wpf.Views.LocationSourceSettingsView());
	// As with ImportLayerViewModel, the logic types for managing reference layers, the layer
	// selector, the rotate options and the reference layer settings all sit in Map, while their
	// views are in the root Views namespace.
	factory.Register<Galsanex.ViewModel.Map.ManageReferenceLayersViewModel, Galsanex.Wpf.Views.ManageReferenceLayersView>(() => new Galsanex.Wpf.Views.ManageReferenceLayersView());
	factory.Register<Galsanex.ViewModel.ManualCoordinateViewModel, Galsanex.Wpf.Views.ManualCoordinateView>(() => new Galsanex.Wpf.Views.ManualCoordinateView());
	factory.Register<Galsanex.ViewModel.Map.MapLayerSelectorViewModel, Galsanex.Wpf.Views.MapLayerSelectorView>(() => new Galsanex.Wpf.Views.MapLayerSelectorView());
	factory.Register<Galsanex.ViewModel.Map.MapRotateOptionsViewModel, Galsanex.Wpf.Views.MapRotateOptionsView>(() => new Galsanex.Wpf.Views.MapRotateOptionsView());
	factory.Register<Galsanex.ViewModel.NavigateViewModel, Galsanex.Wpf.Views.NavigateView>(() => new Galsanex.Wpf.Views.NavigateView());
	factory.Register<Galsanex.ViewModel.NewDatabaseSetupViewModel, Galsanex.Wpf.Views.NewDatabaseSetupView>(() => new Galsanex.Wpf.Views.NewDatabaseSetupView());
	factory.Register<Galsanex.ViewModel.NewRecordTypeViewModel, Galsanex.Wpf.Views.NewRecordTypeView>(() => new Galsanex.Wpf.Views.NewRecordTypeView());
	factory.Register<Galsanex.ViewModel.NewRelationshipViewModel, Galsanex.Wpf.Views.NewRelationshipView>(() => new Galsanex.Wpf.Views.NewRelationshipView());
	factory.Register<Galsanex.ViewModel.NewTraitViewModel, Galsanex.Wpf.Views.NewTraitView>(() => new Galsanex.Wpf.Views.NewTraitView());
	// Every lambda in this list uses new, so each view type must be a concrete class. Only the
	// keys may be interfaces, as the progress entry below and the text list editor entry show.
	factory.Register<Galsanex.ViewModel.NotificationSamplesViewModel, Galsanex.Wpf.Views.NotificationSamplesView>(() => new Galsanex.Wpf.Views.NotificationSamplesView());
	// Keyed by an interface rather than a concrete class, so any implementation of
	// IProgressViewModel resolves to ProgressView only if the factory looks up by interface as
	// well as by exact type.
	factory.Register<global::Mvvm.Core.ViewModel.IProgressViewModel, Galsanex.Wpf.Views.ProgressView>(() => new Galsanex.Wpf.Views.ProgressView());
	factory.Register<Galsanex.ViewModel.ProjectFolderPickerViewModel, Galsanex.Wpf.Views.ProjectFolderPickerView>(() => new Galsanex.Wpf.Views.ProjectFolderPickerView());
	factory.Register<Galsanex.ViewModel.ProjectHierarchyItemDetailsViewModel, Galsanex.Wpf.Views.ProjectHierarchyItemDetailsView>(() => new Galsanex.Wpf.Views.ProjectHierarchyItemDetailsView());
	factory.Register<Galsanex.ViewModel.RecordDetailsScreenViewModel, Galsanex.Wpf.Views.RecordDetailsScreenView>(() => new Galsanex.Wpf.Views.RecordDetailsScreenView());
	factory.Register<Galsanex.ViewModel.RecordFeedViewModel, Galsanex.Wpf.Views.RecordFeedView>(() => new Galsanex.Wpf.Views.RecordFeedView());
	// This is the RecordTypeSelectorViewModel key named in the earlier note, mapped to the screen
	// view RecordTypeSelectorView. What a second Register call with this same key would do is
	// decided by the factory, not here.
	factory.Register<Galsanex.ViewModel.RecordTypeSelectorViewModel, Galsanex.Wpf.Views.RecordTypeSelectorView>(() => new Galsanex.Wpf.Views.RecordTypeSelectorView());
	factory.Register<Galsanex.ViewModel.Map.ReferenceLayerSettingsViewModel, Galsanex.Wpf.Views.ReferenceLayerSettingsView>(() => new Galsanex.Wpf.Views.ReferenceLayerSettingsView());
	factory.Register<Galsanex.ViewModel.RolesHelpViewModel, Galsanex.Wpf.Views.RolesHelpView>(() => new Galsanex.Wpf.Views.RolesHelpView());
	factory.Register<Galsanex.ViewModel.SavedReportsViewModel, Galsanex.Wpf.Views.SavedReportsView>(() => new Galsanex.Wpf.Views.SavedReportsView());
	// SearchDialogViewModel and SearchScreenViewModel are two separate keys with two separate
	// views, even though both are search screens.
	factory.Register<Galsanex.ViewModel.SearchDialogViewModel, Galsanex.Wpf.Views.SearchDialogView>(() => new Galsanex.Wpf.Views.SearchDialogView());
	factory.Register<Galsanex.ViewModel.SearchScreenViewModel, Galsanex.Wpf.Views.SearchScreenView>(() => new Galsanex.Wpf.Views.SearchScreenView());
	factory.Register<Galsanex.ViewModel.SelectProjectUserRolesViewModel, Galsanex.Wpf.Views.SelectProjectUserRolesView>(() => new Galsanex.Wpf.Views.SelectProjectUserRolesView());
	factory.Register<Galsanex.ViewModel.SettingsMenuViewModel, Galsanex.Wpf.Views.SettingsMenuView>(() => new Galsanex.Wpf.Views.SettingsMenuView());
	factory.Register<Galsanex.ViewModel.SortOptionsViewModel, Galsanex.Wpf.Views.SortOptionsView>(() => new Galsanex.Wpf.Views.SortOptionsView());
	factory.Register<Galsanex.ViewModel.StartScreenViewModel, Galsanex.Wpf.Views.StartScreenView>(() => new Galsanex.Wpf.Views.StartScreenView());
	// Keyed by the ITextListItemEditor interface, so the text list editor is shown through
	// StringTraitDataView rather than a view named after a concrete logic class.
	factory.Register<Galsanex.ViewModel.TraitDataValues.Editors.ITextListItemEditor, Galsanex.Wpf.Views.StringTraitDataView>(() => new Galsanex.Wpf.Views.StringTraitDataView());
	factory.Register<Galsanex.ViewModel.TemplateDesignerViewModel, Galsanex.Wpf.Views.TemplateDesignerView>(() => new Galsanex.Wpf.Views.TemplateDesignerView());
	factory.Register<Galsanex.ViewModel.TemplateManagerViewModel, Galsanex.Wpf.Views.TemplateManagerView>(() => new Galsanex.Wpf.Views.TemplateManagerView());
	// Input, notice, trial and account menu screens follow, each a plain pair with both halves in
	// the root namespaces.
	factory.Register<Galsanex.ViewModel.TextInputViewModel, Galsanex.Wpf.Views.TextInputView>(() => new Galsanex.Wpf.Views.TextInputView());
	factory.Register<Galsanex.ViewModel.ThirdPartyNoticesViewModel, Galsanex.Wpf.Views.ThirdPartyNoticesView>(() => new Galsanex.Wpf.Views.ThirdPartyNoticesView());
	factory.Register<Galsanex.ViewModel.TrialActivationViewModel, Galsanex.Wpf.Views.TrialActivationView>(() => new Galsanex.Wpf.Views.TrialActivationView());
	factory.Register<Galsanex.ViewModel.UserAccountMenuViewModel, Galsanex.Wpf.Views.UserAccountMenuView>(() => new Galsanex.Wpf.Views.UserAccountMenuView());
	// UserNotificationViewModel comes from the shared Mvvm library, not from the application's own
	// logic namespace, yet its view is still supplied here.
	factory.Register<global::Mvvm.Core.ViewModel.UserNotificationViewModel, Galsanex.Wpf.Views.UserNotificationView>(() => new Galsanex.Wpf.Views.UserNotificationView());
	// The dialog host and the plain workspace host are distinct keys. Both are in the Workspaces
	// logic namespace, but their views are in the root Views namespace.
	factory.Register<Galsanex.ViewModel.Workspaces.WorkspaceHostDialogViewModel, Galsanex.Wpf.Views.WorkspaceHostDialogView>(() => new Galsanex.Wpf.Views.WorkspaceHostDialogView());
	// The method's closing brace shares this line with the last registration, so a new entry has
	// to go before that brace to stay inside RegisterViews.
	factory.Register<Galsanex.ViewModel.Workspaces.WorkspaceHostViewModel, Galsanex.Wpf.Views.WorkspaceHostView>(() => new Galsanex.Wpf.Views.WorkspaceHostView());	}
}
