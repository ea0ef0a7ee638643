/*
 * Backs a dialog that either creates a new record type (form) or edits an existing one, driven by
 * the NewFormMessage handed to OnAppeared. OnAppeared fills the form fields from the record type
 * being edited, or for a new form from defaults, the group parent and the subsection parent, then
 * loads the embedded EditStyleViewModel. Icon and color are kept in step with that style editor in
 * both directions through property setters and its PropertyChanged handler, and a private flag
 * records whether the icon was chosen by hand. SelectOk copies the fields into a mutable record
 * type through CommitFormChanges, updates or inserts it in template storage, copies the parent's
 * traits onto a new child, stores the result on the message and closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AsyncAwaitBestPractices.MVVM;
using GalaSoft.MvvmLight;
using LorroMex.Logging;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;
using Galsanex.Ioc;
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Template;
using Galsanex.ViewModel.Workspaces;

namespace Galsanex.ViewModel
{
    /// <summary>
    /// Message comes from the ScreenViewModel base, and each workspace item in SelectableWorkspaces
    /// is given this instance as its owner.
    /// </summary>
    public class NewFormViewModel : ScreenViewModel<NewFormMessage>, ISelectableWorkspace
    {
        AsyncCommand _closeCommand;
        WorkspaceTypeViewModel _currentWorkspace;
        string _formColor;
        string _formDescription;
        AppIcon _formIcon;
        IEnumerable<FormLayout> _formLayouts;
        string _formName;
        int _iconNumber;
        bool _isSubSectionForm;
        bool _isTaskForm;
        string _parentTypeName;
        FormLayout _selectedLayout;
        AsyncCommand _selectOkCommand;
        /// <summary>
        /// True when the icon was picked by number or a custom icon had to be added;
        /// CommitFormChanges writes FormIcon over the style's icon only while this is set and
        /// advanced options are shown.
        /// </summary>
        bool _advancedIconEdit;
        /// <summary>
        /// Starts true so a new form allows style overrides unless the user turns it off.
        /// </summary>
        bool _allowStyleOverride = true;

        public NewFormViewModel(IAnalytics analytics, ITemplateStorage storage, ILogger logger)
        {
            Storage = storage;
            Logger = logger;

            // The list is built once here from the static advanced-features flag, so toggling
            // ShowAdvancedIconOptions later does not change which workspaces are offered.
            SelectableWorkspaces = Enum.GetValues(typeof(WorkspaceType))
                .Cast<WorkspaceType>()
                .Where(t =>
                {                    
                    // With advanced features off only Web, Desktop and None pass; with them on
                    // every type except Mobile passes.
                    if (!TemplateDesignerViewModel.AllowAdvancedFormFeatures)
                    {
                        // exlude the advanced types
                        switch (t)
                        {
                            case WorkspaceType.Web:
                            case WorkspaceType.Desktop:
                            case WorkspaceType.None:
                                return true;
                        }

                        return false;
                    }

                    return t != WorkspaceType.Mobile;
                })
                .Select(t =>  new WorkspaceTypeViewModel(t, this))
                .ToList();

            // The style editor works against the data storage behind the template storage and has
            // its reset option hidden for this dialog.
            StyleViewModel = new EditStyleViewModel(analytics, storage.GetDataStorage(), logger)
            {
                ShowReset = false
            };
            StyleViewModel.PropertyChanged += OnStylePropertyChanged;
        }

        /// <summary>
        /// Mirrors an icon picked in the style editor back into FormIcon and IconNumber.
        /// </summary>
        void OnStylePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(EditStyleViewModel.SelectedIcon))
            {
                // Picking from the style editor counts as a normal choice, so the manual-edit flag
                // is cleared first.
                _advancedIconEdit = false;
                // Comparing with IconNumber stops the update when the icon already matches, such
                // as when the change came from this view model's own FormIcon setter.
                if ((StyleViewModel?.SelectedIcon?.HasIcon ?? false) && IconNumber != (int)StyleViewModel.SelectedIcon.Icon)
                {
                    FormIcon = StyleViewModel.SelectedIcon.Icon;
                    // Writes the backing field instead of IconNumber so the setter does not set
                    // _advancedIconEdit back to true; the change is raised by hand instead.
                    _iconNumber = (int)StyleViewModel.SelectedIcon.Icon;
                    RaisePropertyChanged(nameof(IconNumber));
                }
            }
        }

        public ITemplateStorage Storage { get; }
        public ILogger Logger { get; }

        public string FormName
        {
            get => _formName;
            set
            {
                // Set returns true only when the value really changed, and only then is the OK
                // command asked to re-evaluate CanSelectOk.
                if (Set(ref _formName, value))
                {
                    _selectOkCommand.InvalidateCanExecute();                    
                }
            }
        }

        public RecordType Parent { get; private set; }

        public AsyncCommand CloseCommand =>
            _closeCommand ??= new AsyncCommand(Close);

        /// <summary>
        /// Created lazily on first read, with CanSelectOk as its enable check.
        /// </summary>
        public AsyncCommand SelectOkCommand =>
            _selectOkCommand ??= new AsyncCommand(SelectOk, _ => CanSelectOk());

        public string ParentTypeName
        {
            get => _parentTypeName;
            set => Set(ref _parentTypeName, value);
        }
        public string FormDescription
        {
            get => _formDescription;
            set => Set(ref _formDescription, value);
        }

        /// <summary>
        /// Computed from Message, so OnAppeared raises it and EditType once the message is
        /// available.
        /// </summary>
        public bool IsEdit => Message.IsEdit;

        public string EditType => IsEdit ? "Edit" : "New";
        public string FormColor
        {
            get => _formColor;
            set
            {
                // A non-empty color that the style editor does not list, for example "#123456", is
                // added as a custom color and selected so the picker shows it.
                if (Set(ref _formColor, value) && !string.IsNullOrEmpty(value))
                {
                    // see if this color is in the selectable list
                    if (!StyleViewModel.SelectableColors.Select(c => c.Color).Contains(value))
                    {
                        StyleViewModel.SelectedColor = StyleViewModel.AddCustomColor(value);
                    }
                }
            }
        }

        /// <summary>
        /// The enum values are enumerated once and cached for the layout picker.
        /// </summary>
        public IEnumerable<FormLayout> FormLayouts =>
            _formLayouts ??= Enum
                .GetValues(typeof(FormLayout))
                .Cast<FormLayout>();

        public FormLayout SelectedLayout
        {
            get => _selectedLayout;
            set => Set(ref _selectedLayout, value);
        }

        public bool IsTaskForm
        {
            get => _isTaskForm;
            set => Set(ref _isTaskForm, value);
        }

        public AppIcon FormIcon
        {
            get => _formIcon;
            set
            {
                if (Set(ref _formIcon, value))
                {
                    // An icon missing from the style editor's list is added as a custom icon,
                    // selected there, and marked as a manual edit.
                    if (!StyleViewModel.SelectableIcons.Select(c => c.Icon).Contains(value))
                    {
                        StyleViewModel.SelectedIcon = StyleViewModel.AddCustomIcon((int)value);
                        _advancedIconEdit = true;
                    }
                }
            }
        }

        public int IconNumber
        {
            get => _iconNumber;
            set
            {
                if (Set(ref _iconNumber, value))
                {
                    // The number is cast straight to AppIcon, so any int is accepted; setting it
                    // also marks the icon as manually edited.
                    FormIcon = (AppIcon) value;
                    _advancedIconEdit = true;
                }
            }
        }

        public bool ShowAdvancedIconOptions
        {
            get => TemplateDesignerViewModel.AllowAdvancedFormFeatures;
            // Reads and writes a static flag on TemplateDesignerViewModel, so a change here is
            // seen by every reader of that flag, including ShowAdvancedFeatures.
            set
            {
                TemplateDesignerViewModel.AllowAdvancedFormFeatures = value;
                RaisePropertyChanged();
            }
        }

        public bool IsSubSectionForm
        {
            get => _isSubSectionForm;
            set => Set(ref _isSubSectionForm, value);
        }

        public bool ShowAdvancedFeatures => TemplateDesignerViewModel.AllowAdvancedFormFeatures;

        public IList<WorkspaceTypeViewModel> SelectableWorkspaces { get; }

        public EditStyleViewModel StyleViewModel { get; }

        public bool AllowStyleOverride
        {
            get => _allowStyleOverride;
            set => Set(ref _allowStyleOverride, value);
        }

        public WorkspaceTypeViewModel CurrentWorkspace
        {
            get => _currentWorkspace;
            set
            {
                // Each workspace item recomputes IsSelected from CurrentWorkspace, so all of them
                // are notified, not just the old and new ones.
                if (Set(ref _currentWorkspace, value) && SelectableWorkspaces != null)
                {
                    foreach (var w in SelectableWorkspaces)
                    {
                        w.RaisePropertyChanged(nameof(w.IsSelected));
                    }
                }
            }
        }

        public int WorkspaceCount => SelectableWorkspaces?.Count ?? 0;

        /// <summary>
        /// Completes synchronously; it returns a Task only to fit the ISelectableWorkspace
        /// signature.
        /// </summary>
        public Task SetCurrentWorkspace(WorkspaceTypeViewModel workspace)
        {
            CurrentWorkspace = workspace;
            return Task.CompletedTask;
        }

        Task Close() => Message.Hide();

        public override async Task OnAppeared(NewFormMessage message)
        {
            await base.OnAppeared(message).ConfigureAwait(false);
            RaisePropertyChanged(nameof(IsEdit));
            RaisePropertyChanged(nameof(EditType));

            // The group parent is looked up first because the new-form branch below copies its
            // color, layout, task flag, subsection flag and icon.
            if (Message.GroupParentId != null) 
            {
                Parent = await Storage.LookupAsync<RecordType>(Message.GroupParentId);
                ParentTypeName = Parent?.Name;
            }

            if (TemplateDesignerViewModel.AllowAdvancedFormFeatures)
            {
                ShowAdvancedIconOptions = true;
            }

            // Default style properties for a new form; in edit mode they are replaced with ones
            // derived from the edited record type's traits.
            var styleProperties = StyleProperties.RecordType | StyleProperties.TeamOverride;
            
            if (IsEdit)
            {
                // Without a record type to edit, the dialog warns, closes and returns before any
                // field or the style editor is loaded.
                if (Message.RecordTypeToEdit == null)
                {
                    await ToastNotification.ShowWarning("Failed to edit", "Failed to find recordType to edit");
                    await Close();
                    return;
                }

                FormName = Message.RecordTypeToEdit.Name;
                FormDescription = Message.RecordTypeToEdit.Description;
                FormColor = Message.RecordTypeToEdit.Color;
                IsSubSectionForm = Message.RecordTypeToEdit.IsSubsection;
                // In edit mode the parent name shown is the form's own name.
                ParentTypeName = FormName;
                // A missing metadata block or layout falls back to 0, the first FormLayout value.
                SelectedLayout = (FormLayout)(Message.RecordTypeToEdit.MetaData?.Layout ?? 0);
                IsTaskForm = Message.RecordTypeToEdit.IsTask;
                IconNumber = Message.RecordTypeToEdit.Icon;
                var defaultWorkspace = Message.RecordTypeToEdit.MetaData?.Workspace;
                if (defaultWorkspace != null)
                {
                    // Preselects the stored workspace by calling Select on the matching item; an
                    // unknown type leaves nothing selected.
                    SelectableWorkspaces.FirstOrDefault(w => w.Type == defaultWorkspace)?.Select();
                }

                // Only an explicit false disables overrides; missing metadata or a null flag count
                // as allowed.
                AllowStyleOverride = Message.RecordTypeToEdit.MetaData?.StyleOverrideable != false;

                var recordTypeTraits = await Storage.GetTraits(Message.RecordTypeToEdit);
                styleProperties = EditStyleViewModel.GetStyleProperties(recordTypeTraits);
            }
            else
            {
                // Later assignments win: defaults first, then the group parent's values, then the
                // subsection parent's, which also forces the subsection flag on.
                FormColor = "#3F51B5"; // default to blue
                IconNumber = 128196;
                if (Parent != null)
                {
                    FormColor = Parent.Color;
                    SelectedLayout = (FormLayout) (Parent.MetaData?.Layout ?? 0);
                    IsTaskForm = Parent.IsTask;
                    IsSubSectionForm = Parent.IsSubsection;
                    IconNumber = Parent.Icon;
                }

                if (Message.SubSectionParent != null)
                {
                    IsSubSectionForm = true;
                    FormColor = Message.SubSectionParent.Color;
                    SelectedLayout = (FormLayout) (Message.SubSectionParent.MetaData?.Layout ?? 0);
                    IsTaskForm = Message.SubSectionParent.IsTask;
                    IconNumber = Message.SubSectionParent.Icon;
                }
            }

            // An edited record type keeps its stored style; a new one gets a style built from the
            // icon number and color just chosen.
            StyleViewModel.Load(
                styleProperties,
                Message.RecordTypeToEdit?.Style ?? new StyleMetaData(IconNumber, FormColor));

            // In edit mode the style editor is also opened with the record type's traits, with
            // reset disabled.
            if (Message.RecordTypeToEdit != null)
            {
                var recordTypeTraits = await Storage.GetTraits(Message.RecordTypeToEdit);
                var styleRequest = EditStyleMessage.Create(recordTypeTraits, Message.RecordTypeToEdit);
                styleRequest.AllowReset = false;
                await StyleViewModel.OnAppeared(styleRequest).ConfigureAwait(false);
            }

            // Need to reset this since the stylemodel update sets it to true!
            _advancedIconEdit = false;
        }

        /// <summary>
        /// Any non-empty name enables OK, including one made only of whitespace.
        /// </summary>
        bool CanSelectOk()
        {
            if (string.IsNullOrEmpty(FormName))
            {
                return false;
            }

            return true;
        }

        async Task SelectOk()
        {
            Logger.Info($"Saving {(IsEdit ? "edit" : "new")} recordType '{FormName}' parent: '{ParentTypeName}'");
            // The progress indicator stays up for the whole save and is disposed before the dialog
            // closes.
            await using (await ProgressMessage.ShowAsync())
            {
                RecordType saveRecordType;
                if (IsEdit)
                {
                    // Editing works on a mutable copy of the stored record type, which is frozen
                    // again after the changes and passed to Update.
                    var recordType = Message.RecordTypeToEdit.ToEditableObject();
                    await CommitFormChanges(recordType);
                    saveRecordType = recordType.ToImmutableObject();
                    await Storage.Update(saveRecordType);
                }
                else
                {
                    // A new record type starts from the name, icon and color fields and is linked
                    // to the group parent when one exists.
                    var recordType = new MutableRecordType(FormName, (int)FormIcon, FormColor)
                    {
                        Description = FormDescription,
                        GroupParentId = Parent?.Id,

                    };
                    await CommitFormChanges(recordType);
                    saveRecordType = recordType.ToImmutableObject();
                    await Storage.Insert(saveRecordType);

                    // Once the new record type is inserted, each of the parent's record type
                    // traits is copied onto it and inserted as well.
                    if (Parent != null)
                    {
                        Logger.Debug($"Copying RecordTypeTraits from {Parent.Name} to {FormName}");
                        foreach (var t in await Storage.GetRecordTypeTraits(Parent))
                        {
                            var rtt = t.CopyToForm(saveRecordType);
                            await Storage.Insert(rtt);
                        }
                    }
                }

                // The saved record type is handed back through the message before the dialog
                // closes.
                Message.Result = saveRecordType;
            }

            await Close().ConfigureAwait(false);
        }

        /// <summary>
        /// Step order matters: FormColor, then the parent color fallback, are applied first, but
        /// non-null StyleData from the style editor replaces the whole style afterwards, and only
        /// then are the parent icon fallback and the manual icon applied.
        /// </summary>
        async Task CommitFormChanges(MutableRecordType recordType)
        {
            recordType.Description = FormDescription;
            recordType.Name = FormName ?? recordType.Name;
            // A non-default layout is always written; the default is written only to clear an
            // existing layout. Example: SelectedLayout at default with stored Layout 2 sets Layout
            // to 0, while with no stored layout the metadata is left untouched.
            if (SelectedLayout != default || recordType.MetaData?.Layout != null)
            {
                recordType.MetaData = (recordType.MetaData ?? new RecordTypeMetaData()) with
                {
                    Layout = (int)SelectedLayout,
                };
            }

            // Empty colors and colors containing "00000" are not copied into the style.
            if (!string.IsNullOrEmpty(FormColor) && !FormColor.Contains("00000"))
            {
                recordType.Style = recordType.Style with { Color = FormColor };
            }
            if (string.IsNullOrEmpty(recordType.Style.Color) && Parent != null)
            {
                recordType.Style = recordType.Style with { Color = Parent.Color };
            }

            // Pushes the editor's pending choices into StyleData before it is read.
            StyleViewModel.CommitStyleData();

            var style = StyleViewModel.StyleData;
            if (style != null)
            {
                recordType.Style = style;
            }

            // A style with no icon, 0, takes the parent's icon when there is a parent.
            if (recordType.Style.Icon == 0 && Parent != null)
            {
                recordType.Style = recordType.Style with { Icon = Parent.Icon };
            }

            // A hand-entered icon number overrides whatever icon the style editor produced.
            if (ShowAdvancedIconOptions && _advancedIconEdit)
            {
                recordType.Style = recordType.Style with { Icon = (int)FormIcon };
            }

            if (IsSubSectionForm)
            {
                // A known subsection parent is linked directly; otherwise the parent is searched
                // for through link traits.
                if (Message.SubSectionParent != null)
                {
                    recordType.SubsectionParentId = Message.SubSectionParent.Id;
                }
                else
                {
                    await TryToFindSubsectionParent(recordType);
                }
            }
            else
            {
                // Clearing the subsection flag removes any stored parent link and logs when one
                // existed before.
                if (recordType.Original?.SubsectionParentId != null)
                {
                    Logger.Warn($"Removing subsection designation from {recordType.Name}");
                }

                recordType.SubsectionParentId = null;
            }

            if (IsTaskForm)
            {
                // The task flag is always written when set, but false is written only when the
                // original was a task, so forms that never were tasks do not gain metadata.
                recordType.MetaData = (recordType.MetaData ?? new RecordTypeMetaData()) with
                {
                    IsTask = true,
                };
            }
            else
            {
                var wasTask = recordType.Original?.IsTask;
                if (wasTask != null && wasTask.Value)
                {
                    recordType.MetaData = (recordType.MetaData ?? new RecordTypeMetaData()) with
                    {
                        IsTask = false,
                    };
                }
            }

            // Disallowing overrides writes false unless it is already false; allowing them writes
            // true only when metadata already exists.
            if (!AllowStyleOverride)
            {
                if (recordType.MetaData?.StyleOverrideable != false)
                {
                    recordType.MetaData = (recordType.MetaData ?? new RecordTypeMetaData()) with
                    {
                        StyleOverrideable = false,
                    };
                }
            }
            else if (recordType.MetaData != null)
            {
                recordType.MetaData = (recordType.MetaData ?? new RecordTypeMetaData()) with
                {
                    StyleOverrideable = true,
                };
            }

            // The workspace is written only when one is selected and it differs from the stored
            // value.
            if (CurrentWorkspace != null)
            {
                if (recordType.MetaData?.Workspace != CurrentWorkspace.Type)
                {
                    recordType.MetaData = (recordType.MetaData ?? new RecordTypeMetaData()) with
                    {
                        Workspace = CurrentWorkspace.Type,
                    };
                }
            }
        }

        /// <summary>
        /// Looks for link traits that point at this record type, preferring SingleDirectedSolo and
        /// falling back to SingleDirected, and needs exactly one such trait owned by exactly one
        /// record type to set SubsectionParentId.
        /// </summary>
        async Task TryToFindSubsectionParent(MutableRecordType recordType)
        {
            // if this new recordType is being set up as a subsection of another recordType, we need to find
            // the parent recordType
            var soloRelTraits = await Storage.GetTraits(new TraitQuery
            {
                DataType = DataType.Link,
                RelatedRecordTypeId = recordType.Id,
                ValueType = (int)RelationshipType.SingleDirectedSolo
            });
            if (soloRelTraits.Count == 0)
            {
                // no solo found, just look for directed child
                soloRelTraits =
                    await Storage.GetTraits(new TraitQuery
                    {
                        DataType = DataType.Link,
                        RelatedRecordTypeId = recordType.Id,
                        ValueType = (int)RelationshipType.SingleDirected,
                    });
            }

            // Zero or several matching traits, or a trait owned by zero or several record types,
            // fall through to the warning and leave SubsectionParentId unchanged.
            if (soloRelTraits.Count == 1)
            {
                var recordTypeTraits =
                    await Storage.GetRecordTypeTraits(new RecordTraitQuery(soloRelTraits.First().Id));
                if (recordTypeTraits.Count == 1)
                {
                    // found it
                    recordType.SubsectionParentId = recordTypeTraits.First().RecordType.Id;
                    return;
                }
            }

            // The error toast asks the user to add a subsection link, but the save still continues
            // afterwards.
            Logger.Warn($"Cannot designate as a subsection without a subsection parent");
            await ToastNotification.ShowError(
                $"Subsection designation must be associated to a parent. Make sure a record type has a subsection pointing to this type.");
        }
    }
}
