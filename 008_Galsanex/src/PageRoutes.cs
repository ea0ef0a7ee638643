/*
 * Maps each screen of the Xamarin.Forms app to one GalsanexRoute record. Each record holds a name,
 * its message, view model and page types, a delegate that passes its argument to that message
 * type's Create method, a delegate that builds the page, and an address string. The route records
 * are built during static initialization, then listed in AllRoutes and keyed in a dictionary that
 * ignores case. FindRouteForUri and FindRouteForMessage reduce their input to a route name through
 * GalsanexRoute.GetRouteName, try the dictionary first, and then scan each route's Routes
 * collection. The fields are readonly, and no member here writes to them after type
 * initialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mvvm.Core;
using Mvvm.Core.ViewModel;
using Galsanex.Configuration;
using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Configuration;
using Galsanex.ViewModel.Filtering;
using Galsanex.ViewModel.RecordTypeDesign;
using Galsanex.ViewModel.Map;
using Galsanex.ViewModel.Workspaces;
using Galsanex.Views;
using Galsanex.Views.Configuration;
using Galsanex.Views.Licensing;
using Galsanex.Views.Map;
using Galsanex.Views.Pages;
using Xamarin.Forms;

namespace Galsanex
{
    /// <summary>
    /// Static table that ties each screen to one GalsanexRoute and resolves an address or a
    /// screen-change message back to it. Static readonly fields are initialized in the order they
    /// are written. AllRoutes and _routesByName must therefore stay below every route field they
    /// list; if moved above them, they would capture null entries. The dictionary initializer calls
    /// Add for each entry. Two keys that are equal under OrdinalIgnoreCase throw during type
    /// initialization, and every member of this class then fails with TypeInitializationException.
    /// Current counts: 64 routes in AllRoutes and 71 dictionary keys (64 conventions, 4 alternate
    /// names, 3 literal addresses). A new screen needs a route field, an AllRoutes entry and a
    /// dictionary entry. Without the dictionary entry it can only be found by the linear scan in
    /// the Find methods.
    /// </summary>
    public static class PageRoutes
    {
        /// <summary>
        /// Constants are compile-time values, so their place in the class has no effect on
        /// initialization order, unlike the static readonly route fields below; every route field
        /// and dictionary entry can use them. Each Convention value is passed as the first
        /// constructor argument of its route and is also a dictionary key, so changing a value
        /// changes which name finds the screen. Under OrdinalIgnoreCase, "About", "about" and
        /// "ABOUT" all reach this one key, while "//about" needs its own literal key.
        /// </summary>
        private const string AboutConvention = "About";
        /// <summary>
        /// The route's address string "actionsheet" differs from this value only in case. This one
        /// key therefore covers both spellings, and the dictionary needs no separate address entry
        /// for it. The same holds for every route whose address is its convention in lower case.
        /// </summary>
        private const string ActionsheetConvention = "ActionSheet";
        /// <summary>
        /// AddDatabase and NewDatabaseSetup are unrelated keys. Lookup compares whole strings, so
        /// sharing the word "Database" has no effect on which route a name resolves to.
        /// </summary>
        private const string AdddatabaseConvention = "AddDatabase";
        private const string AddofflinemapConvention = "AddOfflineMap";
        private const string AddtemplateConvention = "AddTemplate";
        private const string ApplicationpreferencesConvention = "ApplicationPreferences";
        private const string CapturesetupConvention = "CaptureSetup";
        private const string ColorpickerConvention = "ColorPicker";
        private const string CustomkeyconfigurationConvention = "CustomKeyConfiguration";
        /// <summary>
        /// EditRecord and EditRecordType are separate keys. A route name of "editrecordtype" does
        /// not match "EditRecord", because equality is whole-string and not prefix-based.
        /// </summary>
        private const string EditrecordConvention = "EditRecord";
        private const string EditrecordtypeConvention = "EditRecordType";
        private const string EditstyleConvention = "EditStyle";
        private const string EdittemplatedetailsConvention = "EditTemplateDetails";
        /// <summary>
        /// The value ends in "Screen", while the route's address string is "edittrait". Those
        /// differ by more than case, so the key "edittrait" below lets the dictionary resolve the
        /// shorter form directly instead of leaving it to the scan in the Find methods.
        /// </summary>
        private const string EdittraitConvention = "EditTraitScreen";
        /// <summary>
        /// Alternate key for EdittraitRoute, equal to that route's address string. It is not equal
        /// to "EditTraitScreen" ignoring case, so both keys sit in the same OrdinalIgnoreCase
        /// dictionary without a duplicate-key exception. Example: a route name of "EditTrait"
        /// misses the convention key and matches this one, yielding EdittraitRoute.
        /// </summary>
        private const string EdittraitAlternateName = "edittrait";
        private const string ExportoptionsConvention = "ExportOptions";
        private const string FilteroptionsConvention = "FilterOptions";
        private const string GeneratequickreportConvention = "GenerateQuickReport";
        private const string GnssconfigurationConvention = "GnssConfiguration";
        /// <summary>
        /// HomeScreen has three keys in the dictionary: this value, "home" below, and the literal
        /// "//home", which is also the address string given to HomeRoute. A route name of
        /// "homescreen" resolves through this key because lookup ignores case.
        /// </summary>
        private const string HomeConvention = "HomeScreen";
        /// <summary>
        /// Same lower-case pattern as StartAlternateName and RecorddetailsAlternateName: the screen
        /// name without its "Screen" suffix. Adding any other constant whose value equals "home"
        /// ignoring case, and keying it in the dictionary, would make dictionary initialization
        /// throw.
        /// </summary>
        private const string HomeAlternateName = "home";
        private const string ImagepreviewConvention = "ImagePreview";
        /// <summary>
        /// ImportFlow, ImportLayer, Import and ImportPreview share a prefix, but dictionary lookup
        /// matches whole keys. A route name of "ImportFlow" therefore never resolves to
        /// ImportRoute, and "Import" resolves only to ImportRoute.
        /// </summary>
        private const string ImportflowConvention = "ImportFlow";
        private const string ImportlayerConvention = "ImportLayer";
        /// <summary>
        /// Shortest of the Import group. Its address string "import" differs from it only in case,
        /// so this single key serves both. The scan in the Find methods also uses full-string
        /// Equals, so no longer Import name can fall back onto this route by prefix.
        /// </summary>
        private const string ImportConvention = "Import";
        private const string ImportpreviewConvention = "ImportPreview";
        private const string InviteuserstoprojectConvention = "InviteUsersToProject";
        private const string LicenseassignmentdetailsConvention = "LicenseAssignmentDetails";
        private const string LocationsourcesettingsConvention = "LocationSourceSettings";
        private const string ManagegeoidsConvention = "ManageGeoids";
        private const string ManualcoordinateConvention = "ManualCoordinate";
        private const string MaplayerselectorConvention = "MapLayerSelector";
        private const string MaprotateoptionsConvention = "MapRotateOptions";
        /// <summary>
        /// The value "Navigate" is an ordinary key here; neither Find method treats it differently
        /// from any other screen name.
        /// </summary>
        private const string NavigateConvention = "Navigate";
        private const string NewdatabasesetupConvention = "NewDatabaseSetup";
        private const string NewrelationshipConvention = "NewRelationship";
        private const string NewsubsectiontabConvention = "NewSubsectionTab";
        private const string NewtraitConvention = "NewTrait";
        private const string NotificationsamplesConvention = "NotificationSamples";
        private const string PicklistConvention = "PickList";
        private const string ProgressConvention = "Progress";
        private const string ProjecthierarchyitemdetailsConvention = "ProjectHierarchyItemDetails";
        /// <summary>
        /// The value is "RecordDetailsScreen", while the route address is "recorddetails". The
        /// sheet screen two lines down has its own key, "RecordDetailsSheet", and collides with
        /// neither, because OrdinalIgnoreCase compares whole strings.
        /// </summary>
        private const string RecorddetailsConvention = "RecordDetailsScreen";
        /// <summary>
        /// Lets a route name of "RecordDetails" or "recorddetails" reach RecorddetailsRoute through
        /// the dictionary. Example: "RecordDetailsSheet" is not equal to this key, so it resolves
        /// through RecorddetailssheetConvention to RecorddetailssheetRoute instead.
        /// </summary>
        private const string RecorddetailsAlternateName = "recorddetails";
        private const string RecorddetailssheetConvention = "RecordDetailsSheet";
        /// <summary>
        /// RecordTypeCreationWizard, RecordTypeSelector and EditRecordType share the words
        /// "RecordType", but no two are equal ignoring case. That keeps dictionary initialization
        /// from throwing a duplicate-key exception.
        /// </summary>
        private const string RecordtypecreationwizardConvention = "RecordTypeCreationWizard";
        private const string RecordtypeselectorConvention = "RecordTypeSelector";
        private const string ResetpasswordConvention = "ResetPassword";
        private const string RoleshelpConvention = "RolesHelp";
        /// <summary>
        /// SaveFileDialog and SaveFilter start alike. A partial name such as "SaveFil" matches
        /// neither key and neither route's address, because both lookup passes need whole-string
        /// equality.
        /// </summary>
        private const string SavefiledialogConvention = "SaveFileDialog";
        private const string SavefilterConvention = "SaveFilter";
        private const string SearchdialogConvention = "SearchDialog";
        /// <summary>
        /// Each of the four Select values is its own dictionary key, and its route's address string
        /// is the same text in lower case. One key per route is enough for each of them.
        /// </summary>
        private const string SelectdeviceConvention = "SelectDevice";
        private const string SelectlicenseConvention = "SelectLicense";
        private const string SelectlistpopupConvention = "SelectListPopup";
        private const string SelectprojectuserrolesConvention = "SelectProjectUserRoles";
        private const string SettingsmenuConvention = "SettingsMenu";
        private const string SortoptionsConvention = "SortOptions";
        private const string SpatialreferencesearchConvention = "SpatialReferenceSearch";
        /// <summary>
        /// StartScreen, like HomeScreen and RecordDetailsScreen, is keyed under both its full value
        /// and a short alternate. Its address string "start" has no "//" prefix, unlike the About,
        /// Home and TemplateManager addresses.
        /// </summary>
        private const string StartConvention = "StartScreen";
        /// <summary>
        /// Alternate key equal to StartRoute's address string. A route name of "START" matches it
        /// ignoring case and yields StartRoute; "StartScreen" matches StartConvention and yields
        /// the same route.
        /// </summary>
        private const string StartAlternateName = "start";
        /// <summary>
        /// TemplateDesigner's address is the plain lower-case "templatedesigner", unlike
        /// TemplateManager next to it, so this single key is the only dictionary entry pointing to
        /// TemplatedesignerRoute.
        /// </summary>
        private const string TemplatedesignerConvention = "TemplateDesigner";
        /// <summary>
        /// TemplateManager's address string is "//templatemanager". The dictionary keys that
        /// literal as well as this value, so a route name that carries the leading slashes resolves
        /// without the fallback scan. The three routes with "//" addresses are About, Home and
        /// TemplateManager.
        /// </summary>
        private const string TemplatemanagerConvention = "TemplateManager";
        private const string TextinputConvention = "TextInput";
        private const string TraitfiltereditorConvention = "TraitFilterEditor";
        private const string TrialactivationConvention = "TrialActivation";
        private const string UseraccountmenuConvention = "UserAccountMenu";
        /// <summary>
        /// WorkspaceHostDialog and WorkspaceHost are separate keys. A route name of "WorkspaceHost"
        /// matches only the next constant, and "WorkspaceHostDialog" matches only this one, since
        /// equality is whole-string.
        /// </summary>
        private const string WorkspacehostdialogConvention = "WorkspaceHostDialog";
        /// <summary>
        /// Last of 65 Convention constants, one per route. With the 4 AlternateName constants and
        /// the 3 "//" literals, the dictionary holds 72 keys, and AllRoutes holds 65 entries, one
        /// for each route field.
        /// </summary>
        private const string WorkspacehostConvention = "WorkspaceHost";
        /// <summary>Represents the route for the About page</summary>
        private static readonly GalsanexRoute AboutRoute = new GalsanexRoute(AboutConvention, typeof(AboutMessage), typeof(AboutViewModel), typeof(AboutPage), (uri) => AboutMessage.Create(uri), () => new AboutPage(), "//about");
        /// <summary>Represents the route for the ActionSheet</summary>
        private static readonly GalsanexRoute ActionsheetRoute = new GalsanexRoute(ActionsheetConvention, typeof(ActionSheetMessage), typeof(ActionSheetViewModel), typeof(ActionSheetPage), (uri) => ActionSheetMessage.Create(uri), () => new ActionSheetPage(), "actionsheet");
        /// <summary>Represents the route for the AddDatabase page</summary>
        private static readonly GalsanexRoute AdddatabaseRoute = new GalsanexRoute(AdddatabaseConvention, typeof(AddDatabaseMessage), typeof(AddDatabaseViewModel), typeof(AddDatabasePage), (uri) => AddDatabaseMessage.Create(uri), () => new AddDatabasePage(), "adddatabase");
        /// <summary>Represents the route for the AddOfflineMap page</summary>
        private static readonly GalsanexRoute AddofflinemapRoute = new GalsanexRoute(AddofflinemapConvention, typeof(AddOfflineMapMessage), typeof(AddOfflineMapViewModel), typeof(AddOfflineMapPage), (uri) => AddOfflineMapMessage.Create(uri), () => new AddOfflineMapPage(), "addofflinemap");
        /// <summary>Represents the route for the AddTemplate page</summary>
        private static readonly GalsanexRoute AddtemplateRoute = new GalsanexRoute(AddtemplateConvention, typeof(AddTemplateMessage), typeof(AddTemplateViewModel), typeof(AddTemplatePage), (uri) => AddTemplateMessage.Create(uri), () => new AddTemplatePage(), "addtemplate");
        /// <summary>Represents the route for the ApplicationPreferences page</summary>
        private static readonly GalsanexRoute ApplicationpreferencesRoute = new GalsanexRoute(ApplicationpreferencesConvention, typeof(ApplicationPreferencesMessage), typeof(ApplicationPreferencesViewModel), typeof(ApplicationPreferencesPage), (uri) => ApplicationPreferencesMessage.Create(uri), () => new ApplicationPreferencesPage(), "applicationpreferences");
        /// <summary>Represents the route for the CaptureSetup page</summary>
        private static readonly GalsanexRoute CapturesetupRoute = new GalsanexRoute(CapturesetupConvention, typeof(CaptureSetupMessage), typeof(CaptureSetupViewModel), typeof(CaptureSetupPage), (uri) => CaptureSetupMessage.Create(uri), () => new CaptureSetupPage(), "capturesetup");
        /// <summary>Represents the route for the ColorPicker page</summary>
        private static readonly GalsanexRoute ColorpickerRoute = new GalsanexRoute(ColorpickerConvention, typeof(ColorPickerMessage), typeof(ColorPickerViewModel), typeof(ColorPickerPage), (uri) => ColorPickerMessage.Create(uri), () => new ColorPickerPage(), "colorpicker");
        /// <summary>Represents the route for the CustomKeyConfiguration page</summary>
        private static readonly GalsanexRoute CustomkeyconfigurationRoute = new GalsanexRoute(CustomkeyconfigurationConvention, typeof(CustomKeyConfigurationMessage), typeof(CustomKeyConfigurationViewModel), typeof(CustomKeyConfigurationPage), (uri) => CustomKeyConfigurationMessage.Create(uri), () => new CustomKeyConfigurationPage(), "customkeyconfiguration");
        /// <summary>Represents the route for the EditRecord page</summary>
        private static readonly GalsanexRoute EditrecordRoute = new GalsanexRoute(EditrecordConvention, typeof(EditRecordMessage), typeof(EditRecordViewModel), typeof(EditRecordPage), (uri) => EditRecordMessage.Create(uri), () => new EditRecordPage(), "editrecord");
        /// <summary>Represents the route for the EditRecordType page</summary>
        private static readonly GalsanexRoute EditrecordtypeRoute = new GalsanexRoute(EditrecordtypeConvention, typeof(EditRecordTypeMessage), typeof(EditRecordTypeViewModel), typeof(EditRecordTypePage), (uri) => EditRecordTypeMessage.Create(uri), () => new EditRecordTypePage(), "editrecordtype");
        /// <summary>Represents the route for the EditStyle page</summary>
        private static readonly GalsanexRoute EditstyleRoute = new GalsanexRoute(EditstyleConvention, typeof(EditStyleMessage), typeof(EditStyleViewModel), typeof(EditStylePage), (uri) => EditStyleMessage.Create(uri), () => new EditStylePage(), "editstyle");
        /// <summary>Represents the route for the EditTemplateDetails page</summary>
        private static readonly GalsanexRoute EdittemplatedetailsRoute = new GalsanexRoute(EdittemplatedetailsConvention, typeof(EditTemplateDetailsMessage), typeof(EditTemplateDetailsViewModel), typeof(EditTemplateDetailsPage), (uri) => EditTemplateDetailsMessage.Create(uri), () => new EditTemplateDetailsPage(), "edittemplatedetails");
        /// <summary>Represents the route for the EditTraitScreen page</summary>
        private static readonly GalsanexRoute EdittraitRoute = new GalsanexRoute(EdittraitConvention, typeof(EditTraitScreenMessage), typeof(EditTraitScreenViewModel), typeof(EditTraitScreenPage), (uri) => EditTraitScreenMessage.Create(uri), () => new EditTraitScreenPage(), "edittrait");
        /// <summary>Represents the route for the ExportOptions page</summary>
        private static readonly GalsanexRoute ExportoptionsRoute = new GalsanexRoute(ExportoptionsConvention, typeof(ExportOptionsMessage), typeof(ExportOptionsViewModel), typeof(ExportOptionsPage), (uri) => ExportOptionsMessage.Create(uri), () => new ExportOptionsPage(), "exportoptions");
        /// <summary>Represents the route for the FilterOptions page</summary>
        private static readonly GalsanexRoute FilteroptionsRoute = new GalsanexRoute(FilteroptionsConvention, typeof(FilterOptionsMessage), typeof(FilterOptionsViewModel), typeof(FilterOptionsPage), (uri) => FilterOptionsMessage.Create(uri), () => new FilterOptionsPage(), "filteroptions");
        /// <summary>Represents the route for the GenerateQuickReport page</summary>
        private static readonly GalsanexRoute GeneratequickreportRoute = new GalsanexRoute(GeneratequickreportConvention, typeof(GenerateQuickReportMessage), typeof(GenerateQuickReportViewModel), typeof(GenerateQuickReportPage), (uri) => GenerateQuickReportMessage.Create(uri), () => new GenerateQuickReportPage(), "generatequickreport");
        /// <summary>Represents the route for the GnssConfiguration page</summary>
        private static readonly GalsanexRoute GnssconfigurationRoute = new GalsanexRoute(GnssconfigurationConvention, typeof(GnssConfigurationMessage), typeof(GnssConfigurationViewModel), typeof(GnssConfigurationPage), (uri) => GnssConfigurationMessage.Create(uri), () => new GnssConfigurationPage(), "gnssconfiguration");
        /// <summary>Represents the route for the HomeScreen page</summary>
        private static readonly GalsanexRoute HomeRoute = new GalsanexRoute(HomeConvention, typeof(HomeScreenMessage), typeof(HomeScreenViewModel), typeof(HomeScreenPage), (uri) => HomeScreenMessage.Create(uri), () => new HomeScreenPage(), "//home");
        /// <summary>Represents the route for the ImagePreview page</summary>
        private static readonly GalsanexRoute ImagepreviewRoute = new GalsanexRoute(ImagepreviewConvention, typeof(ImagePreviewMessage), typeof(ImagePreviewViewModel), typeof(ImagePreviewPage), (uri) => ImagePreviewMessage.Create(uri), () => new ImagePreviewPage(), "imagepreview");
        /// <summary>Represents the route for the ImportFlow page</summary>
        private static readonly GalsanexRoute ImportflowRoute = new GalsanexRoute(ImportflowConvention, typeof(ImportFlowMessage), typeof(ImportFlowViewModel), typeof(ImportFlowPage), (uri) => ImportFlowMessage.Create(uri), () => new ImportFlowPage(), "importflow");
        /// <summary>Represents the route for the ImportLayer page</summary>
        private static readonly GalsanexRoute ImportlayerRoute = new GalsanexRoute(ImportlayerConvention, typeof(ImportLayerMessage), typeof(ImportLayerViewModel), typeof(ImportLayerPage), (uri) => ImportLayerMessage.Create(uri), () => new ImportLayerPage(), "importlayer");
        /// <summary>Represents the route for the Import page</summary>
        private static readonly GalsanexRoute ImportRoute = new GalsanexRoute(ImportConvention, typeof(ImportMessage), typeof(ImportViewModel), typeof(ImportPage), (uri) => ImportMessage.Create(uri), () => new ImportPage(), "import");
        /// <summary>Represents the route for the ImportPreview page</summary>
        private static readonly GalsanexRoute ImportpreviewRoute = new GalsanexRoute(ImportpreviewConvention, typeof(ImportPreviewMessage), typeof(ImportPreviewViewModel), typeof(ImportPreviewPage), (uri) => ImportPreviewMessage.Create(uri), () => new ImportPreviewPage(), "importpreview");
        /// <summary>Represents the route for the InviteUsersToProject page</summary>
        private static readonly GalsanexRoute InviteuserstoprojectRoute = new GalsanexRoute(InviteuserstoprojectConvention, typeof(InviteUsersToProjectMessage), typeof(InviteUsersToProjectViewModel), typeof(InviteUsersToProjectPage), (uri) => InviteUsersToProjectMessage.Create(uri), () => new InviteUsersToProjectPage(), "inviteuserstoproject");
        /// <summary>Represents the route for the LicenseAssignmentDetails page</summary>
        private static readonly GalsanexRoute LicenseassignmentdetailsRoute = new GalsanexRoute(LicenseassignmentdetailsConvention, typeof(LicenseAssignmentDetailsMessage), typeof(LicenseAssignmentDetailsViewModel), typeof(LicenseAssignmentDetailsPage), (uri) => LicenseAssignmentDetailsMessage.Create(uri), () => new LicenseAssignmentDetailsPage(), "licenseassignmentdetails");
        /// <summary>Represents the route for the LocationSourceSettings page</summary>
        private static readonly GalsanexRoute LocationsourcesettingsRoute = new GalsanexRoute(LocationsourcesettingsConvention, typeof(LocationSourceSettingsMessage), typeof(LocationSourceSettingsViewModel), typeof(LocationSourceSettingsPage), (uri) => LocationSourceSettingsMessage.Create(uri), () => new LocationSourceSettingsPage(), "locationsourcesettings");
        /// <summary>Represents the route for the ManageGeoids page</summary>
        private static readonly GalsanexRoute ManagegeoidsRoute = new GalsanexRoute(ManagegeoidsConvention, typeof(ManageGeoidsMessage), typeof(ManageGeoidsViewModel), typeof(ManageGeoidsPage), (uri) => ManageGeoidsMessage.Create(uri), () => new ManageGeoidsPage(), "managegeoids");
        /// <summary>Represents the route for the ManualCoordinate page</summary>
        private static readonly GalsanexRoute ManualcoordinateRoute = new GalsanexRoute(ManualcoordinateConvention, typeof(ManualCoordinateMessage), typeof(ManualCoordinateViewModel), typeof(ManualCoordinatePage), (uri) => ManualCoordinateMessage.Create(uri), () => new ManualCoordinatePage(), "manualcoordinate");
        /// <summary>Represents the route for the MapLayerSelector page</summary>
        private static readonly GalsanexRoute MaplayerselectorRoute = new GalsanexRoute(MaplayerselectorConvention, typeof(MapLayerSelectorMessage), typeof(MapLayerSelectorViewModel), typeof(MapLayerSelectorPage), (uri) => MapLayerSelectorMessage.Create(uri), () => new MapLayerSelectorPage(), "maplayerselector");
        /// <summary>Represents the route for the MapRotateOptions page</summary>
        private static readonly GalsanexRoute MaprotateoptionsRoute = new GalsanexRoute(MaprotateoptionsConvention, typeof(MapRotateOptionsMessage), typeof(MapRotateOptionsViewModel), typeof(MapRotateOptionsPage), (uri) => MapRotateOptionsMessage.Create(uri), () => new MapRotateOptionsPage(), "maprotateoptions");
        /// <summary>Represents the route for the Navigate page</summary>
        private static readonly GalsanexRoute NavigateRoute = new GalsanexRoute(NavigateConvention, typeof(NavigateMessage), typeof(NavigateViewModel), typeof(NavigatePage), (uri) => NavigateMessage.Create(uri), () => new NavigatePage(), "navigate");
        /// <summary>Represents the route for the NewDatabaseSetup page</summary>
        private static readonly GalsanexRoute NewdatabasesetupRoute = new GalsanexRoute(NewdatabasesetupConvention, typeof(NewDatabaseSetupMessage), typeof(NewDatabaseSetupViewModel), typeof(NewDatabaseSetupPage), (uri) => NewDatabaseSetupMessage.Create(uri), () => new NewDatabaseSetupPage(), "newdatabasesetup");
        /// <summary>Represents the route for the NewRelationship page</summary>
        private static readonly GalsanexRoute NewrelationshipRoute = new GalsanexRoute(NewrelationshipConvention, typeof(NewRelationshipMessage), typeof(NewRelationshipViewModel), typeof(NewRelationshipPage), (uri) => NewRelationshipMessage.Create(uri), () => new NewRelationshipPage(), "newrelationship");
        /// <summary>Represents the route for the NewSubsectionTab page</summary>
        private static readonly GalsanexRoute NewsubsectiontabRoute = new GalsanexRoute(NewsubsectiontabConvention, typeof(NewSubsectionTabMessage), typeof(NewSubsectionTabViewModel), typeof(NewSubsectionTabPage), (uri) => NewSubsectionTabMessage.Create(uri), () => new NewSubsectionTabPage(), "newsubsectiontab");
        /// <summary>Represents the route for the NewTrait page</summary>
        private static readonly GalsanexRoute NewtraitRoute = new GalsanexRoute(NewtraitConvention, typeof(NewTraitMessage), typeof(NewTraitViewModel), typeof(NewTraitPage), (uri) => NewTraitMessage.Create(uri), () => new NewTraitPage(), "newtrait");
        /// <summary>Represents the route for the NotificationSamples page</summary>
        private static readonly GalsanexRoute NotificationsamplesRoute = new GalsanexRoute(NotificationsamplesConvention, typeof(NotificationSamplesMessage), typeof(NotificationSamplesViewModel), typeof(NotificationSamplesPage), (uri) => NotificationSamplesMessage.Create(uri), () => new NotificationSamplesPage(), "notificationsamples");
        /// <summary>Represents the route for the PickList page</summary>
        private static readonly GalsanexRoute PicklistRoute = new GalsanexRoute(PicklistConvention, typeof(PickListMessage), typeof(PickListViewModel), typeof(PickListPage), (uri) => PickListMessage.Create(uri), () => new PickListPage(), "picklist");
        /// <summary>Represents the route for the Progress page</summary>
        private static readonly GalsanexRoute ProgressRoute = new GalsanexRoute(ProgressConvention, typeof(ProgressMessage), typeof(ProgressViewModel), typeof(ProgressPage), (uri) => ProgressMessage.Create(uri), () => new ProgressPage(), "progress");
        /// <summary>Represents the route for the ProjectHierarchyItemDetails page</summary>
        private static readonly GalsanexRoute ProjecthierarchyitemdetailsRoute = new GalsanexRoute(ProjecthierarchyitemdetailsConvention, typeof(ProjectHierarchyItemDetailsMessage), typeof(ProjectHierarchyItemDetailsViewModel), typeof(ProjectHierarchyItemDetailsPage), (uri) => ProjectHierarchyItemDetailsMessage.Create(uri), () => new ProjectHierarchyItemDetailsPage(), "projecthierarchyitemdetails");
        /// <summary>Represents the route for the RecordDetailsScreen page</summary>
        private static readonly GalsanexRoute RecorddetailsRoute = new GalsanexRoute(RecorddetailsConvention, typeof(RecordDetailsScreenMessage), typeof(RecordDetailsScreenViewModel), typeof(RecordDetailsScreenPage), (uri) => RecordDetailsScreenMessage.Create(uri), () => new RecordDetailsScreenPage(), "recorddetails");
        /// <summary>Represents the route for the RecordDetailsSheet page</summary>
        private static readonly GalsanexRoute RecorddetailssheetRoute = new GalsanexRoute(RecorddetailssheetConvention, typeof(RecordDetailsSheetMessage), typeof(RecordDetailsSheetViewModel), typeof(RecordDetailsSheetPage), (uri) => RecordDetailsSheetMessage.Create(uri), () => new RecordDetailsSheetPage(), "recorddetailssheet");
        /// <summary>Represents the route for the RecordTypeCreationWizard page</summary>
        private static readonly GalsanexRoute RecordtypecreationwizardRoute = new GalsanexRoute(RecordtypecreationwizardConvention, typeof(RecordTypeCreationWizardMessage), typeof(RecordTypeCreationWizardViewModel), typeof(RecordTypeCreationWizardPage), (uri) => RecordTypeCreationWizardMessage.Create(uri), () => new RecordTypeCreationWizardPage(), "recordtypecreationwizard");
        /// <summary>Represents the route for the RecordTypeSelector page</summary>
        private static readonly GalsanexRoute RecordtypeselectorRoute = new GalsanexRoute(RecordtypeselectorConvention, typeof(RecordTypeSelectorMessage), typeof(RecordTypeSelectorViewModel), typeof(RecordTypeSelectorPage), (uri) => RecordTypeSelectorMessage.Create(uri), () => new RecordTypeSelectorPage(), "recordtypeselector");
        /// <summary>Represents the route for the ResetPassword page</summary>
        private static readonly GalsanexRoute ResetpasswordRoute = new GalsanexRoute(ResetpasswordConvention, typeof(ResetPasswordMessage), typeof(ResetPasswordViewModel), typeof(ResetPasswordPage), (uri) => ResetPasswordMessage.Create(uri), () => new ResetPasswordPage(), "resetpassword");
        /// <summary>Represents the route for the RolesHelp page</summary>
        private static readonly GalsanexRoute RoleshelpRoute = new GalsanexRoute(RoleshelpConvention, typeof(RolesHelpMessage), typeof(RolesHelpViewModel), typeof(RolesHelpPage), (uri) => RolesHelpMessage.Create(uri), () => new RolesHelpPage(), "roleshelp");
        /// <summary>Represents the route for the SaveFileDialog page</summary>
        private static readonly GalsanexRoute SavefiledialogRoute = new GalsanexRoute(SavefiledialogConvention, typeof(SaveFileDialogMessage), typeof(SaveFileDialogViewModel), typeof(SaveFileDialogPage), (uri) => SaveFileDialogMessage.Create(uri), () => new SaveFileDialogPage(), "savefiledialog");
        /// <summary>Represents the route for the SaveFilter page</summary>
        private static readonly GalsanexRoute SavefilterRoute = new GalsanexRoute(SavefilterConvention, typeof(SaveFilterMessage), typeof(SaveFilterViewModel), typeof(SaveFilterPage), (uri) => SaveFilterMessage.Create(uri), () => new SaveFilterPage(), "savefilter");
        /// <summary>Represents the route for the SearchDialog page</summary>
        private static readonly GalsanexRoute SearchdialogRoute = new GalsanexRoute(SearchdialogConvention, typeof(SearchDialogMessage), typeof(SearchDialogViewModel), typeof(SearchDialogPage), (uri) => SearchDialogMessage.Create(uri), () => new SearchDialogPage(), "searchdialog");
        /// <summary>Represents the route for the SelectDevice page</summary>
        private static readonly GalsanexRoute SelectdeviceRoute = new GalsanexRoute(SelectdeviceConvention, typeof(SelectDeviceMessage), typeof(SelectDeviceViewModel), typeof(SelectDevicePage), (uri) => SelectDeviceMessage.Create(uri), () => new SelectDevicePage(), "selectdevice");
        /// <summary>Represents the route for the SelectLicense page</summary>
        private static readonly GalsanexRoute SelectlicenseRoute = new GalsanexRoute(SelectlicenseConvention, typeof(SelectLicenseMessage), typeof(SelectLicenseViewModel), typeof(SelectLicensePage), (uri) => SelectLicenseMessage.Create(uri), () => new SelectLicensePage(), "selectlicense");
        /// <summary>Represents the route for the SelectListPopup page</summary>
        private static readonly GalsanexRoute SelectlistpopupRoute = new GalsanexRoute(SelectlistpopupConvention, typeof(SelectListPopupMessage), typeof(SelectListPopupViewModel), typeof(SelectListPopupPage), (uri) => SelectListPopupMessage.Create(uri), () => new SelectListPopupPage(), "selectlistpopup");
        /// <summary>Represents the route for the SelectProjectUserRoles page</summary>
        private static readonly GalsanexRoute SelectprojectuserrolesRoute = new GalsanexRoute(SelectprojectuserrolesConvention, typeof(SelectProjectUserRolesMessage), typeof(SelectProjectUserRolesViewModel), typeof(SelectProjectUserRolesPage), (uri) => SelectProjectUserRolesMessage.Create(uri), () => new SelectProjectUserRolesPage(), "selectprojectuserroles");
        /// <summary>Represents the route for the SettingsMenu page</summary>
        private static readonly GalsanexRoute SettingsmenuRoute = new GalsanexRoute(SettingsmenuConvention, typeof(SettingsMenuMessage), typeof(SettingsMenuViewModel), typeof(SettingsMenuPage), (uri) => SettingsMenuMessage.Create(uri), () => new SettingsMenuPage(), "settingsmenu");
        /// <summary>Represents the route for the SortOptions page</summary>
        private static readonly GalsanexRoute SortoptionsRoute = new GalsanexRoute(SortoptionsConvention, typeof(SortOptionsMessage), typeof(SortOptionsViewModel), typeof(SortOptionsPage), (uri) => SortOptionsMessage.Create(uri), () => new SortOptionsPage(), "sortoptions");
        /// <summary>Represents the route for the SpatialReferenceSearch page</summary>
        private static readonly GalsanexRoute SpatialreferencesearchRoute = new GalsanexRoute(SpatialreferencesearchConvention, typeof(SpatialReferenceSearchMessage), typeof(SpatialReferenceSearchViewModel), typeof(SpatialReferenceSearchPage), (uri) => SpatialReferenceSearchMessage.Create(uri), () => new SpatialReferenceSearchPage(), "spatialreferencesearch");
        /// <summary>Represents the route for the StartScreen page</summary>
        private static readonly GalsanexRoute StartRoute = new GalsanexRoute(StartConvention, typeof(StartScreenMessage), typeof(StartScreenViewModel), typeof(StartScreenPage), (uri) => StartScreenMessage.Create(uri), () => new StartScreenPage(), "start");
        /// <summary>Represents the route for the TemplateDesigner page</summary>
        private static readonly GalsanexRoute TemplatedesignerRoute = new GalsanexRoute(TemplatedesignerConvention, typeof(TemplateDesignerMessage), typeof(TemplateDesignerViewModel), typeof(TemplateDesignerPage), (uri) => TemplateDesignerMessage.Create(uri), () => new TemplateDesignerPage(), "templatedesigner");
        /// <summary>Represents the route for the TemplateManager page</summary>
        private static readonly GalsanexRoute TemplatemanagerRoute = new GalsanexRoute(TemplatemanagerConvention, typeof(TemplateManagerMessage), typeof(TemplateManagerViewModel), typeof(TemplateManagerPage), (uri) => TemplateManagerMessage.Create(uri), () => new TemplateManagerPage(), "//templatemanager");
        /// <summary>Represents the route for the TextInput page</summary>
        private static readonly GalsanexRoute TextinputRoute = new GalsanexRoute(TextinputConvention, typeof(TextInputMessage), typeof(TextInputViewModel), typeof(TextInputPage), (uri) => TextInputMessage.Create(uri), () => new TextInputPage(), "textinput");
        /// <summary>Represents the route for the TraitFilterEditor page</summary>
        private static readonly GalsanexRoute TraitfiltereditorRoute = new GalsanexRoute(TraitfiltereditorConvention, typeof(TraitFilterEditorMessage), typeof(TraitFilterEditorViewModel), typeof(TraitFilterEditorPage), (uri) => TraitFilterEditorMessage.Create(uri), () => new TraitFilterEditorPage(), "traitfiltereditor");
        /// <summary>Represents the route for the TrialActivation page</summary>
        private static readonly GalsanexRoute TrialactivationRoute = new GalsanexRoute(TrialactivationConvention, typeof(TrialActivationMessage), typeof(TrialActivationViewModel), typeof(TrialActivationPage), (uri) => TrialActivationMessage.Create(uri), () => new TrialActivationPage(), "trialactivation");
        /// <summary>Represents the route for the UserAccountMenu page</summary>
        private static readonly GalsanexRoute UseraccountmenuRoute = new GalsanexRoute(UseraccountmenuConvention, typeof(UserAccountMenuMessage), typeof(UserAccountMenuViewModel), typeof(UserAccountMenuPage), (uri) => UserAccountMenuMessage.Create(uri), () => new UserAccountMenuPage(), "useraccountmenu");
        /// <summary>Represents the route for the WorkspaceHostDialog page</summary>
        private static readonly GalsanexRoute WorkspacehostdialogRoute = new GalsanexRoute(WorkspacehostdialogConvention, typeof(WorkspaceHostDialogMessage), typeof(WorkspaceHostDialogViewModel), typeof(WorkspaceHostDialogPage), (uri) => WorkspaceHostDialogMessage.Create(uri), () => new WorkspaceHostDialogPage(), "workspacehostdialog");
        /// <summary>Represents the route for the WorkspaceHost page</summary>
        private static readonly GalsanexRoute WorkspacehostRoute = new GalsanexRoute(WorkspacehostConvention, typeof(WorkspaceHostMessage), typeof(WorkspaceHostViewModel), typeof(WorkspaceHostPage), (uri) => WorkspaceHostMessage.Create(uri), () => new WorkspaceHostPage(), "workspacehost");
        /// <summary>All known routes for Galsanex screens</summary>
        public static readonly IReadOnlyList<GalsanexRoute> AllRoutes = new List<GalsanexRoute>()
        {
            AboutRoute,
            ActionsheetRoute,
            AdddatabaseRoute,
            AddofflinemapRoute,
            AddtemplateRoute,
            ApplicationpreferencesRoute,
            CapturesetupRoute,
            ColorpickerRoute,
            CustomkeyconfigurationRoute,
            EditrecordRoute,
            EditrecordtypeRoute,
            EditstyleRoute,
            EdittemplatedetailsRoute,
            EdittraitRoute,
            ExportoptionsRoute,
            FilteroptionsRoute,
            GeneratequickreportRoute,
            GnssconfigurationRoute,
            HomeRoute,
            ImagepreviewRoute,
            ImportflowRoute,
            ImportlayerRoute,
            ImportRoute,
            ImportpreviewRoute,
            InviteuserstoprojectRoute,
            LicenseassignmentdetailsRoute,
            LocationsourcesettingsRoute,
            ManagegeoidsRoute,
            ManualcoordinateRoute,
            MaplayerselectorRoute,
            MaprotateoptionsRoute,
            NavigateRoute,
            NewdatabasesetupRoute,
            NewrelationshipRoute,
            NewsubsectiontabRoute,
            NewtraitRoute,
            NotificationsamplesRoute,
            PicklistRoute,
            ProgressRoute,
            ProjecthierarchyitemdetailsRoute,
            RecorddetailsRoute,
            RecorddetailssheetRoute,
            RecordtypecreationwizardRoute,
            RecordtypeselectorRoute,
            ResetpasswordRoute,
            RoleshelpRoute,
            SavefiledialogRoute,
            SavefilterRoute,
            SearchdialogRoute,
            SelectdeviceRoute,
            SelectlicenseRoute,
            SelectlistpopupRoute,
            SelectprojectuserrolesRoute,
            SettingsmenuRoute,
            SortoptionsRoute,
            SpatialreferencesearchRoute,
            StartRoute,
            TemplatedesignerRoute,
            TemplatemanagerRoute,
            TextinputRoute,
            TraitfiltereditorRoute,
            TrialactivationRoute,
            UseraccountmenuRoute,
            WorkspacehostdialogRoute,
            WorkspacehostRoute
        };
        /// <summary>Integration point for creation routing</summary>
        private static readonly IReadOnlyDictionary<string, GalsanexRoute> _routesByName = new Dictionary<string, GalsanexRoute>(StringComparer.OrdinalIgnoreCase)
        {
            { AboutConvention, AboutRoute },
            { "//about", AboutRoute },
            { ActionsheetConvention, ActionsheetRoute },
            { AdddatabaseConvention, AdddatabaseRoute },
            { AddofflinemapConvention, AddofflinemapRoute },
            { AddtemplateConvention, AddtemplateRoute },
            { ApplicationpreferencesConvention, ApplicationpreferencesRoute },
            { CapturesetupConvention, CapturesetupRoute },
            { ColorpickerConvention, ColorpickerRoute },
            { CustomkeyconfigurationConvention, CustomkeyconfigurationRoute },
            { EditrecordConvention, EditrecordRoute },
            { EditrecordtypeConvention, EditrecordtypeRoute },
            { EditstyleConvention, EditstyleRoute },
            { EdittemplatedetailsConvention, EdittemplatedetailsRoute },
            { EdittraitConvention, EdittraitRoute },
            { EdittraitAlternateName, EdittraitRoute },
            { ExportoptionsConvention, ExportoptionsRoute },
            { FilteroptionsConvention, FilteroptionsRoute },
            { GeneratequickreportConvention, GeneratequickreportRoute },
            { GnssconfigurationConvention, GnssconfigurationRoute },
            { HomeConvention, HomeRoute },
            { HomeAlternateName, HomeRoute },
            { "//home", HomeRoute },
            { ImagepreviewConvention, ImagepreviewRoute },
            { ImportflowConvention, ImportflowRoute },
            { ImportlayerConvention, ImportlayerRoute },
            { ImportConvention, ImportRoute },
            { ImportpreviewConvention, ImportpreviewRoute },
            { InviteuserstoprojectConvention, InviteuserstoprojectRoute },
            { LicenseassignmentdetailsConvention, LicenseassignmentdetailsRoute },
            { LocationsourcesettingsConvention, LocationsourcesettingsRoute },
            { ManagegeoidsConvention, ManagegeoidsRoute },
            { ManualcoordinateConvention, ManualcoordinateRoute },
            { MaplayerselectorConvention, MaplayerselectorRoute },
            { MaprotateoptionsConvention, MaprotateoptionsRoute },
            { NavigateConvention, NavigateRoute },
            { NewdatabasesetupConvention, NewdatabasesetupRoute },
            { NewrelationshipConvention, NewrelationshipRoute },
            { NewsubsectiontabConvention, NewsubsectiontabRoute },
            { NewtraitConvention, NewtraitRoute },
            { NotificationsamplesConvention, NotificationsamplesRoute },
            { PicklistConvention, PicklistRoute },
            { ProgressConvention, ProgressRoute },
            { ProjecthierarchyitemdetailsConvention, ProjecthierarchyitemdetailsRoute },
            { RecorddetailsConvention, RecorddetailsRoute },
            { RecorddetailsAlternateName, RecorddetailsRoute },
            { RecorddetailssheetConvention, RecorddetailssheetRoute },
            { RecordtypecreationwizardConvention, RecordtypecreationwizardRoute },
            { RecordtypeselectorConvention, RecordtypeselectorRoute },
            { ResetpasswordConvention, ResetpasswordRoute },
            { RoleshelpConvention, RoleshelpRoute },
            { SavefiledialogConvention, SavefiledialogRoute },
            { SavefilterConvention, SavefilterRoute },
            { SearchdialogConvention, SearchdialogRoute },
            { SelectdeviceConvention, SelectdeviceRoute },
            { SelectlicenseConvention, SelectlicenseRoute },
            { SelectlistpopupConvention, SelectlistpopupRoute },
            { SelectprojectuserrolesConvention, SelectprojectuserrolesRoute },
            { SettingsmenuConvention, SettingsmenuRoute },
            { SortoptionsConvention, SortoptionsRoute },
            { SpatialreferencesearchConvention, SpatialreferencesearchRoute },
            { StartConvention, StartRoute },
            { StartAlternateName, StartRoute },
            { TemplatedesignerConvention, TemplatedesignerRoute },
            { TemplatemanagerConvention, TemplatemanagerRoute },
            { "//templatemanager", TemplatemanagerRoute },
            { TextinputConvention, TextinputRoute },
            { TraitfiltereditorConvention, TraitfiltereditorRoute },
            { TrialactivationConvention, TrialactivationRoute },
            { UseraccountmenuConvention, UseraccountmenuRoute },
            { WorkspacehostdialogConvention, WorkspacehostdialogRoute },
            { WorkspacehostConvention, WorkspacehostRoute },
        };

        /// <summary>Find a <see cref="GalsanexRoute"/> using a <see cref="System.Uri"/>.</summary>
        /// <param name="routeUri">The URI to find the route for.</param>
        /// <returns>The route associated with the URI.</returns>
        public static GalsanexRoute FindRouteForUri(Uri routeUri)
        {
            // The check runs before GetRouteName, so a null argument fails here with an
            // ArgumentNullException that names routeUri.
            if (routeUri == null)
            {
                // nameof keeps the reported parameter name in step with the parameter if it is
                // ever renamed.
                throw new ArgumentNullException(nameof(routeUri), "The route cannot be null");
            }

            // Find the Galsanex route
            string routeName = GalsanexRoute.GetRouteName(routeUri);
            // First pass is a hashed lookup over the dictionary keys, ignoring case. Example: a
            // route name of "HOME" equals HomeAlternateName under OrdinalIgnoreCase and yields
            // HomeRoute, and "//Home" equals the "//home" key and yields the same route. If
            // routeName were null, Dictionary.TryGetValue would throw ArgumentNullException
            // instead of returning false.
            if (_routesByName.TryGetValue(routeName, out GalsanexRoute route))
            {
                // On a miss, control moves to the scan of AllRoutes. The scan compares routeName,
                // ignoring case, with the OriginalString of every entry in each route's Routes
                // collection and returns the first route that matches, in the order AllRoutes
                // lists them. If nothing matches, FirstOrDefault returns null rather than
                // throwing, so callers must check the result.
                return route;
            }

            // Fall back to alternative names
            return AllRoutes.FirstOrDefault(r => r.Routes.Any(x => x.OriginalString.Equals(routeName, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>Find a <see cref="GalsanexRoute"/> using a <see cref="ScreenChangeMessage"/>.</summary>
        /// <param name="message">The message to find the route for.</param>
        /// <returns>The route associated with the message.</returns>
        public static GalsanexRoute FindRouteForMessage(ScreenChangeMessage message)
        {
            // Same guard as in FindRouteForUri. It must come before GetRouteName(message) so that
            // a null message fails with ArgumentNullException naming message.
            if (message == null)
            {
                // nameof ties the reported name to the parameter, as in FindRouteForUri.
                throw new ArgumentNullException(nameof(message), "The message cannot be null");
            }

            // Find the Galsanex route
            string routeName = GalsanexRoute.GetRouteName(message);
            // From here on the lookup is identical to FindRouteForUri: same dictionary, same case
            // rule, same fallback. A message and a Uri that GetRouteName reduces to the same name
            // therefore reach the same route. Example: a name of "EditTrait" hits
            // EdittraitAlternateName and returns EdittraitRoute.
            if (_routesByName.TryGetValue(routeName, out GalsanexRoute route))
            {
                // A miss falls through to the linear scan over AllRoutes. If two routes' Routes
                // collections held equal addresses, the one listed first would win. No match
                // returns null.
                return route;
            }

            // Fall back to alternative names
            return AllRoutes.FirstOrDefault(r => r.Routes.Any(x => x.OriginalString.Equals(routeName, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
