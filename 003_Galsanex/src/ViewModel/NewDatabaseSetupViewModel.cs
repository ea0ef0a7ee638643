/*
 * Drives the screen that either creates a new project or edits the details of an existing one,
 * depending on what the incoming NewDatabaseSetupMessage carries. OnAppeared decides between edit
 * and create, activates the project being edited or loads templates and a default project type,
 * and then initializes the coordinate system and vertical datum selectors. Selection setters
 * cascade into each other: a template pushes its icon, color, SRID and datum, a color recolors
 * every icon, and a project type runs its own command to switch local or cloud mode. SelectOk
 * validates and checks for duplicate names, then routes to SaveEditsAndClose for edits or to
 * CreateNewProject and SaveNewDatabase for new projects. The chosen project is handed back through
 * Message.ResultInfo before the message is hidden.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Core.IO;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using GARRINIX.CoordinateSystems;
using DorneBex.Licensing.Model;
using Galsanex.Subscription;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using System.ComponentModel.DataAnnotations;
using Galsanex.Auth;
using Galsanex.Data.Geoids;
using Galsanex.Model;
using Galsanex.Services;
using Galsanex.ViewModel.Configuration;
using DorneBex.WebApi.Shared.Models.Enums;
using System.IO;
using Galsanex.Notifications;

namespace Galsanex.ViewModel;

using Properties;

/// <summary>
/// View model behind the project setup screen, shared by the create and edit flows; IsEdit, set in
/// OnAppeared, selects which flow SelectOk and the visibility properties follow.
/// </summary>
public class NewDatabaseSetupViewModel : ScreenViewModel<NewDatabaseSetupMessage>
{
    /// <summary>
    /// Shared across instances and used only to pick the starting color in the constructor.
    /// </summary>
    private static readonly System.Random Random = new();
    private readonly ILogger _logger;
    private readonly IAnalytics _analytics;
    private readonly IProjectManager _storageManager;
    private readonly IAccountManager _accountManager;
    private readonly IProjectImportService _projectImport;
    private readonly IGeoidLibrary _geoidLibrary;
    /// <summary>
    /// Backing field for the lazily built OK command; the selection setters call
    /// InvalidateCanExecute on it so the button re-runs CanSelectOk.
    /// </summary>
    private AsyncRelayCommand _selectOkCommand;
    private bool _isLocal;
    private bool _isAdminOrOwner;
    /// <summary>
    /// Set in OnAppeared from the project's master template state and combined with
    /// SyncWithMasterTemplate in IsMasterTemplateEnabled.
    /// </summary>
    private bool _isMasterTemplateAllowedByProjectState;
    private bool _isMasterTemplate;
    private bool _syncWithMasterTemplate;
    /// <summary>
    /// True once the icon or color setter has run; SelectedTemplate only overrides icon and color
    /// while this is false (or for file templates), and it is reset after programmatic changes so
    /// they do not count as user choices.
    /// </summary>
    private bool _userModified;
    private readonly ITemplateLoader _templateLoader;
    private readonly IProjectRegistry _projectRegistry;
    private readonly IUserAccessService _userAccessService;
    /// <summary>
    /// Holds the in-flight subscription load started by CloudSelected, so
    /// TryGetSelectedSubscription can await it instead of guessing; null when no load is running.
    /// </summary>
    private Task _loadSubscriptions;
    private AsyncRelayCommand _close;
    private AsyncRelayCommand _editFormsCommand;
    private AsyncRelayCommand _toggleShowAvailableSubscriptions;
    private AsyncRelayCommand _showIconPicker;
    private MenuItem _selectedIcon;
    private MenuItem _selectedColor;
    private MenuItem _selectedProjectType;
    private SubscriptionInformation _selectedSubscription;
    private IReadOnlyList<TemplateOption> _selectableTemplates;
    private TemplateOption _selectedTemplate;
    private readonly IList<MenuItem> _selectableColors;
    private IList<MenuItem> _selectableIcons;
    private IList<MenuItem> _selectableProjectTypes;
    private ObservableCollection<SubscriptionInformation> _selectableSubscriptions;
    private string _databaseName;
    private bool _isNameReadOnly;
    private bool _isAvailableProjectTypesVisible;
    private bool _isEdit;
    private bool _showSubscriptionOptions;
    private bool _showAvailableSubscriptions;
    private bool _loadingTemplates;
    private bool _showTemplates;

    /// <summary>
    /// Collaborators are stored, the two selector view models are built, and the option lists are
    /// filled. SelectableIcons is assigned before SelectedColor because the color setter walks
    /// every icon to recolor it.
    /// </summary>
    public NewDatabaseSetupViewModel(IProjectManager storageManager, IAccountManager accountManager,
        ILogger logger, IAnalytics analytics, ITemplateLoader templateLoader, IProjectRegistry projectRegistry,
        IProjectImportService projectImport, IUserAccessService userAccessService,
        ISpatialReferenceDirectory spatialDirectory, IApplication app, IGeoidLibrary geoidLibrary) : base(logger)
    {
        _storageManager = storageManager;
        _accountManager = accountManager;
        _analytics = analytics;
        _templateLoader = templateLoader;
        _projectRegistry = projectRegistry;
        _projectImport = projectImport;
        _logger = logger;
        _userModified = false;
        _userAccessService = userAccessService;
        _geoidLibrary = geoidLibrary;
        CoordinateSystemSelector = new CoordinateSystemSelectorViewModel(spatialDirectory, app, logger);
        VerticalDatumSelector = new VerticalDatumSelectorViewModel(geoidLibrary, logger);
        // The datum selector asks for the geoid picker through this event; the picker is started
        // without awaiting and any failure is only logged.
        VerticalDatumSelector.SearchGeoidModelsRequested += (_, _) =>
            { ShowGeoidModelPicker().SafeFireAndForget(_logger); };

        // Project type switching starts visible; OnAppeared hides it when an existing cloud
        // project is edited.
        ShowAvailableProjectTypes = true;
        SelectableColors = SelectableIconsAndColors.GetSelectableColors(OnColorSelected);
        SelectableIcons = SelectableIconsAndColors.GetSelectableIcons(OnIconSelected);
        SelectableProjectTypes = GetSelectableProjectTypes();
        // Random.Next excludes its upper bound, so with ten colors Next(0, 9) yields an index from
        // 0 to 8.
        SelectedColor = SelectableColors[Random.Next(0, SelectableColors.Count - 1)];
        SelectedIcon = SelectableIcons.FirstOrDefault();
    }

    /// <summary>
    /// Read fresh on every access, so after SetActiveProject calls it points at the newly active
    /// project.
    /// </summary>
    private IProjectStorage Storage => _storageManager.ActiveStorage;

    public CoordinateSystemSelectorViewModel CoordinateSystemSelector { get; }

    public VerticalDatumSelectorViewModel VerticalDatumSelector { get; }

    /// <summary>
    /// Each command below is created on first access and then reused.
    /// </summary>
    public AsyncRelayCommand CloseCommand => _close ??= new AsyncRelayCommand(Close);

    /// <summary>
    /// CanSelectOk is re-evaluated only when a setter calls InvalidateCanExecute on this command.
    /// </summary>
    public AsyncRelayCommand SelectOkCommand => _selectOkCommand ??= new AsyncRelayCommand(SelectOk, CanSelectOk);

    public AsyncRelayCommand EditFormsCommand => _editFormsCommand ??= new AsyncRelayCommand(EditRecordTypes);

    public AsyncRelayCommand ShowAvailableSubscriptionsCommand =>
        _toggleShowAvailableSubscriptions ??= new AsyncRelayCommand(() => SetAndShowSelectableSubscriptions());

    public AsyncRelayCommand ShowIconPickerCommand => _showIconPicker ??= new AsyncRelayCommand(ShowIconPicker);

    /// <summary>
    /// Opens the icon picker with the current selection and the same MenuItem instances, which were
    /// built with OnIconSelected as their action.
    /// </summary>
    private async Task ShowIconPicker()
    {
        var iconPickerMessage = new IconPickerMessage(SelectedIcon, SelectableIcons);
        await iconPickerMessage.Show();
    }

    /// <summary>
    /// Leaves the setup screen and opens the template designer for the project being edited.
    /// Analytics records the attempt either way, with a restrict flag when the project could not be
    /// opened or permissions were refused.
    /// </summary>
    private async Task EditRecordTypes()
    {
        if (await EnsureEditProjectIsActive(Permissions.Edit | Permissions.ViewProject))
        {
            await new TemplateDesignerMessage(null, _storageManager.ActiveStorageInfo).Show()
                .ConfigureAwait(false);

            _analytics.TrackEvent("edit project template");
        }
        else
        {
            _logger.LogWarning("Failed to open project to edit template");
            _analytics.TrackEvent("edit project template", new Dictionary<string, string>
            {
                { "restrict", "true" }
            });
        }
    }

    /// <summary>
    /// Hides the setup screen first, so it is gone whether or not this succeeds. Returns false when
    /// there is no project to edit; otherwise switches to that project if it is not already active
    /// and returns true only when the current user holds all requested permissions.
    /// </summary>
    private async Task<bool> EnsureEditProjectIsActive(Permissions requiredPermissions)
    {
        var message = Message;
        await message.Hide().ConfigureAwait(false);
        if (message.ProjectToEdit == null)
        {
            _logger.LogError("Failed to find project to edit");
            return false;
        }

        if (message.ProjectToEdit != _storageManager.ActiveStorageInfo)
        {
            _logger.LogInformation($"Opening {message.ProjectToEdit.Name} to edit template");
            await _storageManager.SetActiveProject(message.ProjectToEdit);
        }

        var access =
            await PermissionsAccessNotification.CheckPermissionsAndNotifyIfNecessary(Storage.CurrentUser,
                requiredPermissions);
        // The permission check returns a notification only when access was refused, so null means
        // granted.
        return access == null;
    }

    /// <summary>
    /// Shows a progress overlay while the screen is prepared and hides it at the end. Edit mode
    /// activates the project and copies its role, master template state, type, color and icon;
    /// create mode picks a default type and loads templates. Both then initialize the coordinate
    /// system and vertical datum selectors.
    /// </summary>
    public override async Task OnAppeared(NewDatabaseSetupMessage message)
    {
        var msg = await ProgressMessage.ShowAsync();

        await base.OnAppeared(message);
        // Check if this is edit or creation for a new project
        IsEdit = Message.DatabaseName != null && Message.ProjectToEdit != null;
        DatabaseName = Message.DatabaseName;
        // An empty project has no template to pick, so the template list is hidden.
        ShowTemplates = !Message.CreateEmpty;

        // New projects start as local; the IsLocal setter also clears master template flags when
        // this is true.
        IsLocal = Message.ProjectToEdit?.IsLocal ?? true;

        if (IsEdit)
        {
            // The role, SRID and datum below are read from Storage, so the project being edited
            // must be the active one.
            if (Storage == null || Storage.StorageInfo != Message.ProjectToEdit)
            {
                await _storageManager.SetActiveProject(Message.ProjectToEdit);
            }

            var role = _storageManager.ActiveStorage.CurrentUser?.Role;
            // A missing current user gives a null role, which counts as neither owner nor admin.
            _isAdminOrOwner = role == Role.Owner || role == Role.Admin;

            var info = Message.ProjectToEdit;
            IsMasterTemplate = info.IsMasterTemplate;
            // A project may become a master template only if it is not one already and does not
            // itself sync from another master.
            _isMasterTemplateAllowedByProjectState =
                !info.IsMasterTemplate && string.IsNullOrEmpty(info.MasterTemplateProjectId);
            // IsMasterTemplateEnabled is computed from a plain field, so its change must be raised
            // by hand.
            OnPropertyChanged(nameof(IsMasterTemplateEnabled));

            if (info.IsLocal)
            {
                // Single throws unless exactly one type item has the Text "Local"; setting the
                // type runs that item's command.
                SelectedProjectType = SelectableProjectTypes.Single(x => x.Text == "Local");
            }
            else
            {
                // An existing cloud project cannot change type; only owners and admins see the
                // subscription controls.
                ShowAvailableProjectTypes = false;
                ShowAvailableSubscriptions = false;
                ShowSubscriptionOptions = _isAdminOrOwner;
            }

            // A stored color that is not in the palette is added at the front with an asterisk
            // icon, so it can still be shown as selected.
            var selectedColorMenuItem = SelectableColors.FirstOrDefault(i => i.Color == info.Color);
            if (selectedColorMenuItem == null)
            {
                selectedColorMenuItem = new MenuItem(OnColorSelected, info.Color, info.Color, AppIcon.AsteriskCircle);
                SelectableColors.Insert(0, selectedColorMenuItem);
            }

            SelectedColor = selectedColorMenuItem;

            if (info.Icon.HasValue)
            {
                var icon = (AppIcon)info.Icon.Value;
                // An icon that is not in the list is added as a custom entry through
                // AddCustomIcon.
                SelectedIcon = SelectableIcons.FirstOrDefault(i => i.Icon == icon) ?? AddCustomIcon(icon);
            }
        }
        else
        {
            // Runs on the thread pool without being awaited, so it may finish after the rest of
            // OnAppeared; it only sets a type when none has been chosen by then.
            Task.Run(SetDefaultProjectType).SafeFireAndForget(_logger);
            // Whoever creates a project is treated as its owner, so the master template option
            // stays available.
            _isAdminOrOwner = true;
            _isMasterTemplateAllowedByProjectState = true;
            OnPropertyChanged(nameof(IsMasterTemplateEnabled));
            if (!Message.CreateEmpty)
            {
                // Awaited so that SelectedTemplate, and the SRID and datum it pushes, are settled
                // before the selectors are initialized below.
                await Task.Run(LoadTemplates).ConfigureAwait(false);
            }
        }

        // An edited project without an SRID keeps the coordinate system hidden; new projects
        // default to the WGS84 SRID.
        if (IsEdit && Storage != null && !Storage.ProjectSrid.HasValue)
        {
            CoordinateSystemSelector.IsVisible = false;
        }
        else
        {
            CoordinateSystemSelector.IsVisible = true;
            var selectedEpsg = IsEdit ? Storage?.ProjectSrid : SpatialReferenceDirectory.Wgs84Srid;
            await CoordinateSystemSelector.InitializeCoordinateSystems(selectedEpsg);
        }

        // New projects start from the default datum and no geoid model; edits read both from the
        // active project.
        VerticalDatum projectVerticalDatum = IsEdit ? Storage?.ProjectVerticalDatum ?? default : default;
        var projectGeoidModelId = IsEdit ? Storage?.ProjectGeoidModel?.Id : null;
        await VerticalDatumSelector.InitializeAsync(projectVerticalDatum, projectGeoidModelId);

        // The setters above set _userModified while copying project values, so it is cleared here
        // to treat the loaded state as untouched.
        _userModified = false;
        // IsConsumerInfoVisible depends on Message, which has only just been set, so its change is
        // raised here.
        OnPropertyChanged(nameof(IsConsumerInfoVisible));

        await msg.Hide();
    }

    /// <summary>
    /// Counts the user as signed in only when nothing is being imported, an account is active and
    /// the account manager reports online. Premium signed-in users default to the Globe (cloud)
    /// type and everyone else to the House (local) type; an existing selection is never replaced,
    /// and failures are logged as warnings.
    /// </summary>
    private async Task SetDefaultProjectType()
    {
        try
        {
            var isSignedIn = Message.ImportSource == null && _accountManager.ActiveAccount != null &&
                             await _accountManager.IsOnline();

            MenuItem defaultProjectType;
            if (isSignedIn && _userAccessService.UserAccessLevel == Services.UserAccessLevel.Premium)
            {
                defaultProjectType = SelectableProjectTypes?.FirstOrDefault(p => p.Icon == AppIcon.Globe);
            }
            else
            {
                defaultProjectType = SelectableProjectTypes?.FirstOrDefault(p => p.Icon == AppIcon.House);
            }

            if (defaultProjectType != null && SelectedProjectType == null)
            {
                SelectedProjectType = defaultProjectType;
            }
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, e.Message);
        }
    }

    /// <summary>
    /// Fetches the template options and picks a default: premium users get the first predefined
    /// template, but only when the list holds no file templates; everyone else gets the option
    /// whose Text is "Basic". LoadingTemplates brackets the load for the UI.
    /// </summary>
    private async Task LoadTemplates()
    {
        LoadingTemplates = true;
        _logger.LogDebug("Loading selectable templates");
        SelectableTemplates = await _templateLoader.GetTemplates(true);

        if (_userAccessService.UserAccessLevel == Services.UserAccessLevel.Premium)
        {
            if (!SelectableTemplates.OfType<FileTemplate>().Any())
            {
                SelectedTemplate = SelectableTemplates.OfType<PredefinedTemplate>().FirstOrDefault();
            }
        }
        else
        {
            SelectedTemplate = SelectableTemplates.FirstOrDefault(x => x.Text == "Basic");
        }

        LoadingTemplates = false;
    }

    private async Task Close()
    {
        await Message.Hide();
    }

    /// <summary>
    /// Enables OK only with a non-empty name that passes its validation attribute, a color, an
    /// icon, and a template unless this is an edit or an empty creation. The property pattern also
    /// covers a null Message.
    /// </summary>
    private bool CanSelectOk()
    {
        if (string.IsNullOrEmpty(DatabaseName) || PropertyHasErrors(nameof(DatabaseName)))
        {
            return false;
        }

        if (SelectedColor == null)
        {
            return false;
        }

        if (SelectedTemplate == null && !(IsEdit || Message is { CreateEmpty: true }))
        {
            return false;
        }

        if (SelectedIcon == null)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Stops early on a naming error or on NAVD88 without a geoid model; in the second case the
    /// user picks a model and must press OK again. The trimmed name is then compared
    /// case-insensitively against every known project except the one being edited, and a match asks
    /// the user to continue or cancel before saving.
    /// </summary>
    private async Task SelectOk()
    {
        if (GetValidationError() is var error and { Length: > 0 })
        {
            _logger.LogWarning($"Cannot save database {DatabaseName}: {error}");
            await UserNotification.ShowWarning(error, StringResources.Project_InvalidProjectSettings);
            return;
        }

        if (VerticalDatumSelector.SelectedDatum == VerticalDatum.NAVD88 &&
            string.IsNullOrEmpty(VerticalDatumSelector.SelectedGeoidModelName))
        {
            await PromptToSelectGeoidModel();
            return;
        }

        // Assigned through the property so validation and the OK button state follow the trimmed
        // value.
        DatabaseName = DatabaseName.Trim();
        var projectsOnDir = await _projectRegistry.GetAvailableProjectsStorageInfo(true);

        // For example, typing "Survey " becomes "Survey" and matches an existing project named
        // "survey"; the edited project is skipped by ProjectId so keeping its own name is not a
        // clash.
        var existing = projectsOnDir.FirstOrDefault(p =>
            p.ProjectId != Message?.ProjectToEdit?.ProjectId && p.Name.ToLower() == DatabaseName.ToLower());
        if (existing != null)
        {
            await UserNotification.ShowWarning(string.Format(StringResources.Project_NameAlreadyExistsMessage,
                    DatabaseName, ProjectFolderManager.GetDisplayFolderName(existing.FolderPath)),
                StringResources.Project_NameAlreadyExistsTitle,
                NotificationAction.ForAction(SaveProject, StringResources.Continue, true),
                NotificationAction.NoOp(StringResources.Cancel));
        }
        else
        {
            await SaveProject();
        }

        // Shared by the direct path and the Continue action of the duplicate-name warning.
        async Task SaveProject()
        {
            if (IsEdit)
            {
                _logger.LogDebug("Saving project detail edits");

                var editMsg = await ProgressMessage.ShowAsync(StringResources.Project_SavingChanges, null, true);
                try
                {
                    // Edits run on the thread pool; the finally block hides the progress message
                    // even when saving throws.
                    await Task.Run(() => SaveEditsAndClose(editMsg));
                }
                finally
                {
                    await editMsg.TryHide();
                }
            }
            else
            {
                await CreateNewProject();
            }
        }
    }

    /// <summary>
    /// Creating a cloud project first requires a license; a returned notification means the user
    /// was told one is missing and creation stops. The save runs on the thread pool under a
    /// progress message, and the setup screen closes only if a project with storage info is active
    /// afterwards.
    /// </summary>
    private async Task CreateNewProject()
    {
        if (!_isLocal)
        {
            var notification = await LicenseRequiredNotification.DetermineAndShow(_accountManager,
                StringResources.Project_LicenseRequiredCloudCreate);

            if (notification != null)
            {
                _logger.LogWarning("No license available to create cloud project");
                return;
            }
        }

        var progress = await ProgressMessage.ShowAsync(StringResources.Project_CreatingDatabase, null, true)
            .ConfigureAwait(false);
        await Task.Run(async () =>
        {
            await SaveNewDatabase(progress).ConfigureAwait(false);
        });
        await progress.Hide().ConfigureAwait(false);

        if (_storageManager.ActiveStorage?.StorageInfo is { } info)
        {
            await Message.Hide().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Applies edits in a fixed order: activate and verify the project, check Edit and CreateDelete
    /// permissions, update the vertical datum, save icon, color and master state, rename, then
    /// either upload to cloud, change the subscription, or close. Every failure returns early and
    /// leaves the screen open, while the steps already saved stay saved.
    /// </summary>
    private async Task SaveEditsAndClose(ProgressMessage progress)
    {
        var projectToEdit = Message.ProjectToEdit;

        if (projectToEdit == null)
        {
            await ToastNotification.ShowError(StringResources.Project_FailedFindProjectInfo);
            return;
        }

        // Check that we're editing the correct project
        if (Storage == null || Storage.StorageInfo != projectToEdit)
        {
            await _storageManager.SetActiveProject(projectToEdit).ConfigureAwait(false);
        }

        // Checked again after the switch to confirm that activating the project actually
        // succeeded.
        if (Storage?.StorageInfo != projectToEdit)
        {
            await ToastNotification.ShowError(StringResources.Project_FailedOpenProjectEdit);
            return;
        }

        var access =
            await PermissionsAccessNotification.CheckPermissionsAndNotifyIfNecessary(Storage.CurrentUser,
                Permissions.Edit | Permissions.CreateDelete);
        if (access != null)
        {
            return;
        }

        // Only runs when the user touched the datum selector and the datum or geoid model id
        // differs from what the project stores; after updating, the chosen geoid model is
        // downloaded if needed.
        if (VerticalDatumSelector.UserModified &&
            (Storage.ProjectVerticalDatum != VerticalDatumSelector.SelectedDatum ||
             Storage.ProjectGeoidModel?.Id != VerticalDatumSelector.SelectedGeoidModelName))
        {
            _logger.LogInformation("Updating project vertical datum to {Datum}",
                VerticalDatumSelector.SelectedDatum);
            await Storage
                .UpdateProjectVerticalDatumAsync(VerticalDatumSelector.SelectedDatum,
                    VerticalDatumSelector.SelectedGeoidModelReference)
                .ConfigureAwait(false);
            await EnsureProjectGeoidDownloadedAsync(progress);
        }

        // Check if user is updating the templates icon and color
        var isMasterTransition = IsMasterTemplate && !projectToEdit.IsMasterTemplate;

        var template = Storage.ProjectTemplateInfo;
        // Saves when the icon or color changed or the project is becoming a master template; for
        // example, picking a new color alone is enough, while an unchanged color and icon with no
        // master transition skips this block.
        if (template != null && SelectedColor != null && SelectedIcon != null &&
            (template.Color != SelectedColor.Color || template.Icon != (int)SelectedIcon.Icon ||
             isMasterTransition))
        {
            _logger.LogInformation("Updating icon and color");
            // Both records are rebuilt with with-expressions; the template info is saved first and
            // then the registry entry for the project.
            projectToEdit = projectToEdit with
            {
                Color = SelectedColor.Color,
                Icon = (int)SelectedIcon.Icon,
                IsMasterTemplate = IsMasterTemplate
            };

            template = template with
            {
                // Update the icon and color
                TemplateInfo = template.TemplateInfo with
                {
                    Color = projectToEdit.Color,
                    Icon = (int)SelectedIcon.Icon,
                }
            };

            // Network failures get their own message; any other error shows its text. Either way
            // the remaining steps are skipped.
            try
            {
                await Storage.SaveProjectTemplateInfo(template).ConfigureAwait(false);
                await _projectRegistry.AddOrReplaceStorageInfo(projectToEdit).ConfigureAwait(false);
            }
            catch (HttpRequestException webException)
            {
                _logger.LogError(webException, "Failed to update project details");
                await ToastNotification.ShowError(StringResources.Project_FailedEditProjectNetwork);
                return;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to update project details");
                await ToastNotification.ShowError(
                    string.Format(StringResources.Project_FailedEditProjectGeneral, ex.Message));
                return;
            }
        }

        // Compared with the name the screen opened with, since DatabaseName holds the edited
        // (trimmed) value.
        var name = Message.DatabaseName;
        // Check the name
        if (DatabaseName != name)
        {
            var renamed = await RenameProjectDatabase(projectToEdit, DatabaseName).ConfigureAwait(false);
            if (renamed == null)
            {
                _logger.LogWarning("Aborting save because rename failed");
                return;
            }

            projectToEdit = renamed;

            // Keeps the stored template name in step with the new project name.
            if (template != null && template.Name != renamed.Name)
            {
                template = template with
                {
                    TemplateInfo = template.TemplateInfo with
                    {
                        Name = renamed.Name
                    }
                };

                await Storage.SaveProjectTemplateInfo(template).ConfigureAwait(false);
            }
        }

        // A local project whose type was switched to cloud is uploaded, after a license check and
        // a confirmation; the screen closes only if the upload succeeds.
        if (projectToEdit.IsLocal && !_isLocal)
        {
            // Notify - must be signed in to upload a project to the cloud
            var notification = await LicenseRequiredNotification.DetermineAndShow(_accountManager,
                StringResources.Project_LicenseRequiredCloudUpload);

            if (notification != null)
            {
                _logger.LogWarning("No license available to upload project");
                return;
            }

            await UserNotification.ShowNormal(StringResources.Project_ConfirmPushCloudMessage,
                StringResources.Project_UploadProjectTitle,
                NotificationAction.ForAction(async () =>
                    {
                        try
                        {
                            await PushProjectToCloud(projectToEdit).ConfigureAwait(false);
                        }
                        catch (Exception e)
                        {
                            _logger.LogError(e, "Failed to convert to cloud project");
                            await ToastNotification.ShowError(StringResources.Project_FailedConvertCloud);
                            return;
                        }

                        await Message.TryHide();
                    }, StringResources.Yes,
                    true),
                NotificationAction.NoOp(StringResources.No));
        }
        else if (SelectedSubscription != null &&
                 Message.ProjectToEdit.SubscriptionId != SelectedSubscription?.SubscriptionId)
        {
            var notification = await LicenseRequiredNotification.DetermineAndShow(_accountManager,
                StringResources.Project_LicenseRequiredChangeSubscription);
            if (notification != null)
            {
                _logger.LogWarning("No license available to update project's subscription");
                return;
            }

            await UserNotification.ShowNormal(StringResources.Project_ChangeSubscriptionMessage,
                StringResources.Project_ChangeSubscriptionTitle,
                NotificationAction.ForAction(async () =>
                    {
                        try
                        {
                            await _storageManager.ChangeProjectSubscriptionAsync(projectToEdit,
                                SelectedSubscription.SubscriptionId).ConfigureAwait(false);

                            await Message.TryHide();

                            await ToastNotification.ShowSuccess(
                                StringResources.Project_SubscriptionUpdatedSuccess);
                        }
                        catch (Exception e)
                        {
                            _logger.LogError(e, e.Message);
                            await ToastNotification.ShowWarning(
                                StringResources.Project_SubscriptionUpdateFailed);
                        }
                    },
                    StringResources.Yes, true),
                NotificationAction.NoOp(StringResources.No));
        }
        else
        {
            // With nothing left to confirm, the edited project info becomes the result and the
            // screen closes.
            Message.ResultInfo = projectToEdit;
            await Message.Hide().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Imports the local project into the cloud, makes the returned project active if it is not
    /// already, and reports the active storage info as the result.
    /// </summary>
    private async Task PushProjectToCloud(LocalStorageInfo info)
    {
        var result = await _projectImport.ImportProjectToCloud(info);
        if (_storageManager.ActiveStorage?.StorageInfo != result)
        {
            await _storageManager.SetActiveProject(result);
        }

        Message.ResultInfo = _storageManager.ActiveStorage?.StorageInfo;
    }

    /// <summary>
    /// Renames the project database
    /// </summary>
    /// <returns>The renamed project info, or <c>null</c> if the rename failed.</returns>
    private async Task<LocalStorageInfo> RenameProjectDatabase(LocalStorageInfo currentInfo, string newName)
    {
        try
        {
            return await _storageManager.RenameProject(currentInfo, newName).ConfigureAwait(false);
        }
        catch (HttpRequestException webException)
        {
            _logger.LogError(webException, "Failed to rename cloud project");
            await ToastNotification.ShowError(StringResources.Project_FailedRenameCloud);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to rename project");
            await ToastNotification.ShowError(string.Format(StringResources.Project_FailedRenameProjectGeneral,
                ex.Message));
        }

        return null;
    }

    /// <summary>
    /// Returns the first problem found, or an empty string when the name is acceptable. For example
    /// "Site/A" returns the invalid-character message for '/', which the platform's invalid file
    /// name list includes.
    /// </summary>
    private string GetValidationError()
    {
        if (string.IsNullOrEmpty(DatabaseName))
        {
            return StringResources.Project_NameRequired;
        }

        var invalidFileChars = System.IO.Path.GetInvalidFileNameChars();

        foreach (var ch in invalidFileChars)
        {
            if (DatabaseName.Contains(ch))
            {
                return string.Format(StringResources.Project_InvalidCharacterValidation, ch);
            }
        }

        return "";
    }

    /// <summary>
    /// Offers the geoid picker; choosing a model only fills the selector, so saving still needs
    /// another OK.
    /// </summary>
    private async Task PromptToSelectGeoidModel()
    {
        await UserNotification.ShowWarning(
            StringResources.VerticalDatum_GeoidModelRequiredMessage,
            StringResources.VerticalDatum_GeoidModelRequiredTitle,
            NotificationAction.ForAction(ShowGeoidModelPicker,
                StringResources.VerticalDatum_SelectGeoidModelAction, true),
            NotificationAction.NoOp(StringResources.Cancel));
    }

    /// <summary>
    /// Opens the geoid list in selection mode; once it is hidden, a non-empty model id is pushed
    /// into the datum selector, and cancelling leaves the selector unchanged.
    /// </summary>
    private async Task ShowGeoidModelPicker()
    {
        var geoidMessage = new ManageGeoidsMessage { IsSelectionMode = true };
        geoidMessage.AfterHidden(m =>
        {
            if (!string.IsNullOrEmpty(m.SelectedGeoidModelId))
            {
                VerticalDatumSelector.SelectPickedGeoidModel(m.SelectedGeoidModelId, m.SelectedGeoidModelName);
            }
        });
        await geoidMessage.Show();
    }

    /// <summary>
    /// Only NAVD88 with a named geoid model needs a download. The optional progress message shows
    /// the model name and percentage; a null result or an exception produces a warning toast rather
    /// than an error, so the surrounding save carries on.
    /// </summary>
    private async Task EnsureProjectGeoidDownloadedAsync(ProgressMessage? progress)
    {
        if (VerticalDatumSelector.SelectedDatum != VerticalDatum.NAVD88)
        {
            return;
        }

        var modelName = VerticalDatumSelector.SelectedGeoidModelName;
        if (string.IsNullOrEmpty(modelName))
        {
            return;
        }

        try
        {
            progress?.UpdateStatus(string.Format(StringResources.VerticalDatum_DownloadingGeoidFormat, modelName));
            // The percentage callback is created only when there is a progress message to update.
            var geoidProgress = progress != null
                ? new Progress<int>(pct => progress.UpdateProgress(Mvvm.Core.Progress.FromPercentage(pct)))
                : null;
            var info = await _geoidLibrary.EnsureModelDownloadedAsync(modelName, geoidProgress);
            if (info == null)
            {
                _logger.LogWarning(
                    "Geoid model '{Model}' could not be auto-downloaded for the project.", modelName);
                await ToastNotification.ShowWarning(
                    string.Format(StringResources.VerticalDatum_GeoidDownloadFailedFormat, modelName));
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to auto-download geoid model '{Model}'", modelName);
            await ToastNotification.ShowWarning(
                string.Format(StringResources.VerticalDatum_GeoidDownloadFailedFormat, modelName));
        }
    }

    /// <summary>
    /// Builds the template, stamps it with the chosen SRID, datum and geoid model, resolves the
    /// subscription and folder, creates and activates the project, checks its name, then fetches
    /// the geoid model. Any exception is shown to the user and leaves ResultInfo unset.
    /// </summary>
    private async Task SaveNewDatabase(ProgressMessage progress)
    {
        _logger.LogInformation(SelectedTemplate != null
            ? $"Creating new database '{DatabaseName}' based on {SelectedTemplate.Text} ({SelectedTemplate.GetType().Name}) Offline: {_isLocal}"
            : $"Saving database '{DatabaseName}' without a template selected");

        try
        {
            _logger.LogInformation($"Initializing new {SelectedProjectType?.Text} database {DatabaseName}");

            progress.Status = StringResources.Project_Initializing;

            // Load template (will throw exception on error)
            var template = await GetTemplate().ConfigureAwait(false);
            if (template == null)
            {
                await UserNotification.ShowWarning(StringResources.Project_FailedFindTemplate,
                    StringResources.Project_ProjectSetupFailed);
                return;
            }

            if (CoordinateSystemSelector.SelectedCoordinateSystemOption != null)
            {
                _logger.LogDebug("Setting project srid to {0}",
                    CoordinateSystemSelector.SelectedCoordinateSystemOption.Srid);
                template.Srid = (int)CoordinateSystemSelector.SelectedCoordinateSystemOption.Srid;
            }

            _logger.LogDebug("Setting project vertical datum to {0}", VerticalDatumSelector.SelectedDatum);
            template.VerticalDatum = VerticalDatumSelector.SelectedDatum;
            template.GeoidModel = VerticalDatumSelector.SelectedGeoidModelReference;

            progress.Status = StringResources.Project_LoadingSubscription;

            var (subscriptionId, useCurrentLicense) = await TryGetSelectedSubscription();

            // True means no subscription could be found and the user has already been told, so
            // creation stops here.
            if (useCurrentLicense)
            {
                return;
            }

            progress.Status = StringResources.Project_LoadingTemplate;

            var folderPath = Message.FolderPath;
            // An invalid target folder falls back to the home folder "/" instead of failing.
            if (!DorneBex.DataSync.FolderPathUtilities.IsPathValid(folderPath))
            {
                _logger.LogWarning(
                    "The provided path for project creation was invalid. Creating the project in the home folder.");
                folderPath = "/";
            }

            string? masterProjectId = null;
            // When syncing with a master template, the project is seeded from an empty template
            // that keeps only the info and spatial settings, and the master's id is passed along
            // with it.
            if (SyncWithMasterTemplate && SelectedTemplate is DatabaseTemplate dbMt && dbMt.IsMasterTemplate)
            {
                masterProjectId = dbMt.MasterProjectId;
                var mtTemplate = new ProjectTemplate(
                    template.TemplateInfo,
                    new System.Collections.Generic.List<RecordType>(),
                    new System.Collections.Generic.List<Trait>(),
                    new System.Collections.Generic.List<RecordTypeTrait>());
                mtTemplate.Srid = template.Srid;
                mtTemplate.VerticalDatum = template.VerticalDatum;
                mtTemplate.GeoidModel = template.GeoidModel;
                template = mtTemplate;
            }

            // Create project from template
            var newInfo = await _storageManager
                .CreateProjectFromTemplateAsync(DatabaseName, subscriptionId, _isLocal, template, folderPath,
                    IsMasterTemplate, masterProjectId)
                .ConfigureAwait(false);

            await _storageManager.SetActiveProject(newInfo).ConfigureAwait(false);

            // Verify database name
            progress.Status = StringResources.Project_Finalizing;

            // Guards against ending up with a different database open than the one just created.
            if (Storage.ActiveDatabaseName != DatabaseName)
            {
                _logger.LogError(
                    $"The opened database is '{Storage.ActiveDatabaseName}' but it is expected to be '{DatabaseName}'");
                throw new InvalidOperationException($"Failed to open {DatabaseName}");
            }

            await EnsureProjectGeoidDownloadedAsync(progress);
            _analytics.TrackEvent("New Database",
                new Dictionary<string, string> { { "Local", _isLocal.ToString() }, { "template", template.TemplateInfo.Name } });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save new database: {0}", DatabaseName);
            await UserNotification.ShowError(ex.Message, StringResources.Project_FailedCreateDatabase);
            return;
        }

        // Reached only after a successful creation; the active storage info becomes the result
        // that CreateNewProject checks before closing.
        var info = Storage.StorageInfo;
        if (info == null)
        {
            await UserNotification.ShowWarning(StringResources.Project_FailedFindWorkspaceInfo,
                StringResources.Project_ProjectSetupFailed);
            return;
        }

        Message.ResultInfo = info;
        _logger.LogInformation("Created new database " + Storage.ActiveDatabaseName);
    }

    /// <summary>
    /// Loads the template based on the selected template.
    /// </summary>
    /// <returns>The loaded template, or null if no template could be found.</returns>
    private async Task<ProjectTemplate> GetTemplate()
    {
        var createEmpty = Message?.CreateEmpty == true;
        if (SelectedTemplate == null && !createEmpty)
        {
            _logger.LogError("No template found to seed the database");
            return null;
        }

        if (createEmpty)
        {
            return new ProjectTemplate(
                new TemplateInfo(Message.ImportSource?.Name ?? "Empty", (int)SelectedIcon!.Icon,
                    SelectedColor!.Color),
                new List<RecordType>(),
                new List<Trait>(),
                new List<RecordTypeTrait>());
        }

        // Load selected template
        _logger.LogInformation(
            $"Loading {SelectedTemplate.GetType().Name} '{SelectedTemplate.Text}' to seed the database");

        var template = await SelectedTemplate.GetTemplate();

        if (template != null)
        {
            if (SelectedTemplate.Type == TemplateType.File)
            {
                _logger.LogInformation($"Ensuring {template.TemplateInfo.Name} is a valid file based template");
                await template.ValidateTemplate(_logger.ToDebugLogger());
            }

            if (SelectedIcon != null)
            {
                template.TemplateInfo = template.TemplateInfo with { Icon = (int)SelectedIcon.Icon };
            }

            if (SelectedColor?.Color != null)
            {
                template.TemplateInfo = template.TemplateInfo with { Color = SelectedColor.Color };
            }

            _logger.LogInformation($"Using seed template {template.TemplateInfo.Name}");
            return template;
        }

        _logger.LogWarning("Failed to find a template to seed the database with");
        return null;
    }

    /// <summary>
    /// Resolves the subscription for a new project: an explicit selection or a local project
    /// returns at once. With no subscriptions listed yet it awaits the pending load, or waits 300
    /// ms, and reads the selection again, then falls back to the account's selected license
    /// assignment. If that is missing too it shows a toast and returns true to stop creation.
    /// </summary>
    private async Task<(string SubscriptionId, bool UseUserSubscription)> TryGetSelectedSubscription()
    {
        var result = SelectedSubscription?.SubscriptionId;
        if (result != null || _isLocal)
        {
            return (result, false);
        }

        var availableSubscriptions = SelectableSubscriptions?.Count ?? 0;
        if (availableSubscriptions == 0)
        {
            _logger.LogWarning("Waiting for available subscriptions to load");
            if (_loadSubscriptions != null)
            {
                await _loadSubscriptions;
            }
            else
            {
                await Task.Delay(300);
            }

            result = SelectedSubscription?.SubscriptionId;
        }

        if (result == null)
        {
            result = _accountManager.ActiveAccount?.LicenseAssignments?.FirstOrDefault(l => l.IsSelected)
                ?.SubscriptionId;
            if (result == null)
            {
                await ToastNotification.ShowWarning(StringResources.Project_SelectSubscription);
                return (null, true);
            }

            _logger.LogDebug("Defaulting to current license subscription");
        }

        return (result, false);
    }

    /// <summary>
    /// Two type items, local then cloud, each running its own handler when selected through
    /// SelectedProjectType.
    /// </summary>
    private IList<MenuItem> GetSelectableProjectTypes()
    {
        return new List<MenuItem>
        {
            new(_ => LocalSelected(), StringResources.Project_TypeLocal, AppIcon.House),
            new(async _ => await CloudSelected(), StringResources.Project_TypeCloud, AppIcon.Globe),
        };
    }

    /// <summary>
    /// Going local drops any chosen subscription and hides the subscription controls.
    /// </summary>
    private void LocalSelected()
    {
        SelectedSubscription = null;
        ShowSubscriptionOptions = false;
        IsLocal = true;
    }

    /// <summary>
    /// Loads subscriptions only when the user has a license, keeping the task in _loadSubscriptions
    /// while it runs. The choice is shown for more than one subscription or when editing. IsLocal
    /// becomes false even without a license, so CreateNewProject repeats the license check.
    /// </summary>
    private async Task CloudSelected()
    {
        var notification = await LicenseRequiredNotification.DetermineAndShow(_accountManager);

        if (notification == null)
        {
            _loadSubscriptions = SetAndShowSelectableSubscriptions();
            await _loadSubscriptions;
            _loadSubscriptions = null;
            if (SelectableSubscriptions?.Count > 1 || IsEdit)
            {
                ShowSubscriptionOptions = true;
            }
        }

        IsLocal = false;
    }

    #region Subscriptions
    
    /// <summary>
    /// Refreshes the signed-in account, then lists its subscriptions in a preferred order and
    /// preselects one. A missing account hides the list and returns.
    /// </summary>
    private async Task SetAndShowSelectableSubscriptions()
    {
        var progressMessage = await ProgressMessage.ShowAsync();
        var account = await _accountManager.RefreshActiveUserAccount();
        if (account == null)
        {
            ShowAvailableSubscriptions = false;
            Logger.LogWarning("User is not signed in");
            await progressMessage.Hide();
            return;
        }

        var subscriptions = await _accountManager.GetSubscriptionsByUserAccountAsync(account.UserAccountId);

        // All is true for an empty list too, so the warning also appears when the user has no
        // subscriptions at all.
        if (!IsLocal && subscriptions.All(x => x.SubscriptionId == Message?.ProjectToEdit?.SubscriptionId))
        {
            await UserNotification.ShowWarning(StringResources.Project_NoAdditionalSubscriptionsMessage,
                StringResources.Project_NoAdditionalSubscriptionsTitle);
        }
        
        // Order: the subscription of the account's selected license assignment comes first, then
        // subscriptions with that assignment's owner email, then ones the user owns. For example,
        // with the selected assignment on subscription B and the user owning A and C, B comes
        // first, then A and C.
        SelectableSubscriptions =
            new ObservableCollection<SubscriptionInformation>(subscriptions
                .OrderBy(x => x, Comparer<SubscriptionInformation>.Create((a, b) =>
                    {
                        var selected = account?.LicenseAssignments?.FirstOrDefault(f => f.IsSelected);
                        if (selected != null)
                        {
                            if (a.SubscriptionId == selected.SubscriptionId)
                            {
                                return -1;
                            }
                            if (b.SubscriptionId == selected.SubscriptionId)
                            {
                                return 1;
                            }

                            if (a.OwnerEmail == selected.OwnerEmail && b.OwnerEmail != selected.OwnerEmail)
                            {
                                return -1;
                            }
                        }

                        if (a.OwnerEmail == account?.Email && b.OwnerEmail != account?.Email)
                        {
                            return -1;
                        }
                        
                        return 0;
                    }
                )));

        // Edits preselect the project's current subscription, which is null if it is not listed;
        // new projects take the first one the user owns, or else the first in the list.
        SelectedSubscription = Message?.ProjectToEdit?.SubscriptionId != null
            ? SelectableSubscriptions.FirstOrDefault(x => x.SubscriptionId == Message?.ProjectToEdit?.SubscriptionId)
            : SelectableSubscriptions.FirstOrDefault(s => s.OwnerEmail == account?.Email)
              ?? SelectableSubscriptions.FirstOrDefault();

        ShowAvailableSubscriptions = true;

        await progressMessage.Hide();
    }

    #endregion

    /// <summary>
    /// Inserts a custom entry at the front for an icon missing from the list, then replaces the
    /// list with a copy so the property gets a new reference and raises its change. Returns null
    /// for a null icon.
    /// </summary>
    private MenuItem AddCustomIcon(AppIcon? icon)
    {
        if (!icon.HasValue)
        {
            return null;
        }

        var customIcon = new MenuItem(OnIconSelected, icon.Value.ToString(), icon.Value);
        SelectableIcons.Insert(0, customIcon);
        SelectableIcons = new List<MenuItem>(SelectableIcons);
        return customIcon;
    }

    private void OnIconSelected(MenuItem selectedIcon)
    {
        SelectedIcon = selectedIcon;
    }

    private void OnColorSelected(MenuItem selectedColor)
    {
        SelectedColor = selectedColor;
    }

    #region UI Items

    /// <summary>
    /// Settable only at construction; OnAppeared still inserts custom colors into this same list
    /// instance.
    /// </summary>
    public IList<MenuItem> SelectableColors
    {
        get => _selectableColors;
        private init => SetProperty(ref _selectableColors, value);
    }

    public IList<MenuItem> SelectableIcons
    {
        get => _selectableIcons;
        private set => SetProperty(ref _selectableIcons, value);
    }

    public IList<MenuItem> SelectableProjectTypes
    {
        get => _selectableProjectTypes;
        private set => SetProperty(ref _selectableProjectTypes, value);
    }

    public ObservableCollection<SubscriptionInformation> SelectableSubscriptions
    {
        get => _selectableSubscriptions;
        private set => SetProperty(ref _selectableSubscriptions, value);
    }

    #endregion

    #region Properties

    /// <summary>
    /// The [ProjectName] attribute is checked when true is passed to SetProperty, and CanSelectOk
    /// reads the result through PropertyHasErrors.
    /// </summary>
    [ProjectName]
    public string DatabaseName
    {
        get => _databaseName;
        set
        {
            if (SetProperty(ref _databaseName, value, true))
            {
                _selectOkCommand.InvalidateCanExecute();
            }
        }
    }

    /// <summary>
    /// Being a master template and syncing from one exclude each other, so each flag refreshes the
    /// other's enabled state.
    /// </summary>
    public bool IsMasterTemplate
    {
        get => _isMasterTemplate;
        set
        {
            if (SetProperty(ref _isMasterTemplate, value))
            {
                OnPropertyChanged(nameof(IsSyncWithMasterTemplateEnabled));
            }
        }
    }

    /// <summary>
    /// Needs the project state to allow it and no sync with a master template.
    /// </summary>
    public bool IsMasterTemplateEnabled =>
        _isMasterTemplateAllowedByProjectState && !SyncWithMasterTemplate;

    /// <summary>
    /// Shown only for cloud projects and when the template designer allows advanced form features.
    /// </summary>
    public bool IsMasterTemplateVisible => !IsLocal && TemplateDesignerViewModel.AllowAdvancedFormFeatures;

    public string MasterTemplateCheckboxText => IsEdit
        ? StringResources.ProjectSetup_UpdateToMasterTemplate
        : StringResources.ProjectSetup_CreateAsMasterTemplate;

    public bool ShowTemplates
    {
        get => _showTemplates;
        private set => SetProperty(ref _showTemplates, value);
    }

    public bool SyncWithMasterTemplate
    {
        get => _syncWithMasterTemplate;
        set
        {
            if (SetProperty(ref _syncWithMasterTemplate, value))
            {
                OnPropertyChanged(nameof(IsMasterTemplateEnabled));
            }
        }
    }

    /// <summary>
    /// Shown only while creating a cloud project from a DatabaseTemplate that is itself a master
    /// template.
    /// </summary>
    public bool IsSyncWithMasterTemplateVisible =>
        !IsLocal && !IsEdit && SelectedTemplate is DatabaseTemplate { IsMasterTemplate: true };

    public bool IsSyncWithMasterTemplateEnabled => !IsMasterTemplate;

    /// <summary>
    /// Shown when editing a project that syncs from a master template.
    /// </summary>
    public bool IsConsumerInfoVisible =>
        IsEdit && !string.IsNullOrWhiteSpace(Message?.ProjectToEdit?.MasterTemplateProjectId);

    public string ConsumerInfoText => string.IsNullOrWhiteSpace(Message?.ProjectToEdit?.MasterTemplateName)
        ? StringResources.ProjectSetup_SyncedFromMasterTemplate
        : string.Format(StringResources.ProjectSetup_SyncedFromMasterTemplateFormat,
            Message.ProjectToEdit.MasterTemplateName);

    /// <summary>
    /// Marks the chosen icon as selected, paints it with the current color, and records a user
    /// modification. When the icon list is not set yet, the value is stored but no flags or button
    /// state change.
    /// </summary>
    public MenuItem SelectedIcon
    {
        get => _selectedIcon;
        set
        {
            if (SetProperty(ref _selectedIcon, value))
            {
                if (SelectableIcons == null)
                {
                    return;
                }

                _userModified = true;
                foreach (var i in SelectableIcons)
                {
                    i.IsSelected = value == i;
                }

                if (SelectedColor != null && value != null)
                {
                    value.Color = SelectedColor.Color;
                }

                _selectOkCommand.InvalidateCanExecute();
            }
        }
    }

    /// <summary>
    /// Marks the chosen color, repaints every icon in that color so the previews match, and records
    /// a user modification.
    /// </summary>
    public MenuItem SelectedColor
    {
        get => _selectedColor;
        set
        {
            if (SetProperty(ref _selectedColor, value))
            {
                _userModified = true;
                foreach (var i in SelectableColors)
                {
                    i.IsSelected = value == i;
                }

                if (value != null)
                {
                    foreach (var i in SelectableIcons)
                    {
                        i.Color = value.Color;
                    }
                }

                _selectOkCommand.InvalidateCanExecute();
            }
        }
    }

    /// <summary>
    /// Runs the item's own command, so choosing local or cloud goes through LocalSelected or
    /// CloudSelected; setting the same item again does nothing.
    /// </summary>
    public MenuItem SelectedProjectType
    {
        get => _selectedProjectType;
        set
        {
            if (SetProperty(ref _selectedProjectType, value))
            {
                _selectedProjectType?.SelectCommand.Execute(_selectedProjectType);
            }
        }
    }

    public SubscriptionInformation SelectedSubscription
    {
        get => _selectedSubscription;
        set
        {
            // No cascade here; SaveEditsAndClose and TryGetSelectedSubscription read the value
            // when saving.
            SetProperty(ref _selectedSubscription, value);
        }
    }

    public IReadOnlyList<TemplateOption> SelectableTemplates
    {
        get => _selectableTemplates;
        private set => SetProperty(ref _selectableTemplates, value);
    }

    /// <summary>
    /// Applies the template's icon and color when none is selected, when the template is a file
    /// template, or when the user has not customized them yet. SRID and datum are then refreshed
    /// without awaiting, and the sync box is ticked only for a master DatabaseTemplate.
    /// </summary>
    public TemplateOption SelectedTemplate
    {
        get => _selectedTemplate;
        set
        {
            if (SetProperty(ref _selectedTemplate, value))
            {
                if (SelectedIcon == null || (value?.Type == TemplateType.File || !_userModified))
                {
                    if (value?.Icon != null)
                    {
                        // Check if the icon is in the list
                        var matchingIcon = SelectableIcons.FirstOrDefault(i => i.Icon == value.Icon);
                        if (matchingIcon != null && matchingIcon.HasIcon)
                        {
                            SelectedIcon = matchingIcon;
                            // Cleared because the icon setter just flagged a change that came from
                            // the template, not the user.
                            _userModified = false;
                        }
                        else if (value.Icon != default)
                        {
                            SelectedIcon = AddCustomIcon(value.Icon);
                            _userModified = false;
                        }
                    }
                }

                if (SelectedColor == null || (value?.Type == TemplateType.File || !_userModified))
                {
                    if (value?.Color is { } templateColor)
                    {
                        // Check if the color is in the list
                        var matchingColor = SelectableColors.FirstOrDefault(c => c.Color == value.Color);
                        // Unlike icons, a template color missing from the palette is not added;
                        // the current color stays.
                        if (matchingColor != null)
                        {
                            SelectedColor = matchingColor;
                            _userModified = false;
                        }
                    }
                }

                InvalidateCoordinateSystemBasedOnSelectedTemplate(value).SafeFireAndForget(_logger);

                InvalidateVerticalDatumBasedOnSelectedTemplate(value).SafeFireAndForget(_logger);

                var dbTemplate = value as DatabaseTemplate;
                SyncWithMasterTemplate = dbTemplate is { IsMasterTemplate: true };

                OnPropertyChanged(nameof(IsSyncWithMasterTemplateVisible));

                _selectOkCommand.InvalidateCanExecute();
            }
        }
    }

    /// <summary>
    /// Leaves the coordinate system alone when it is hidden or was chosen by the user; otherwise
    /// uses the cached template, or loads it, and applies its SRID unless it is missing or 0.
    /// </summary>
    private async Task InvalidateCoordinateSystemBasedOnSelectedTemplate(TemplateOption value)
    {
        if (!CoordinateSystemSelector.IsVisible)
        {
            return;
        }

        if (!CoordinateSystemSelector.UserModified)
        {
            var srid = (value.CachedTemplate ?? await value.GetTemplate())?.Srid;
            if (srid.HasValue && srid.Value != 0)
            {
                await CoordinateSystemSelector.SelectCoordinateSystem(srid.Value);
            }
        }
    }

    /// <summary>
    /// Leaves the datum alone when there is no template, the selector is hidden, or the user
    /// changed it; otherwise applies the template's datum and geoid model.
    /// </summary>
    private async Task InvalidateVerticalDatumBasedOnSelectedTemplate(TemplateOption value)
    {
        if (value == null || !VerticalDatumSelector.IsVisible)
        {
            return;
        }

        if (!VerticalDatumSelector.UserModified)
        {
            var template = value.CachedTemplate ?? await value.GetTemplate();
            if (template != null)
            {
                VerticalDatumSelector.ApplyTemplateDatum(template.VerticalDatum, template.GeoidModel);
            }
        }
    }

    public bool IsNameReadOnly
    {
        get => _isNameReadOnly;
        set => SetProperty(ref _isNameReadOnly, value);
    }

    public bool ShowAvailableProjectTypes
    {
        get => _isAvailableProjectTypesVisible;
        set => SetProperty(ref _isAvailableProjectTypesVisible, value);
    }

    public bool IsEdit
    {
        get => _isEdit;
        set => SetProperty(ref _isEdit, value);
    }

    public bool ShowSubscriptionOptions
    {
        get => _showSubscriptionOptions;
        set => SetProperty(ref _showSubscriptionOptions, value);
    }
    
    public bool ShowAvailableSubscriptions
    {
        get => _showAvailableSubscriptions;
        set => SetProperty(ref _showAvailableSubscriptions, value);
    }

    public bool LoadingTemplates
    {
        get => _loadingTemplates;
        set => SetProperty(ref _loadingTemplates, value);
    }

    /// <summary>
    /// Switching to local clears both master template flags, since those options exist only for
    /// cloud projects, and refreshes the visibility properties that depend on IsLocal.
    /// </summary>
    public bool IsLocal
    {
        get => _isLocal;
        set
        {
            if (SetProperty(ref _isLocal, value))
            {
                if (value)
                {
                    IsMasterTemplate = false;
                    SyncWithMasterTemplate = false;
                }

                OnPropertyChanged(nameof(IsMasterTemplateVisible));
                OnPropertyChanged(nameof(IsSyncWithMasterTemplateVisible));
            }
        }
    }

    #endregion
}
