/*
 * Drives a dialog that either creates a new record type or edits an existing one, configured by
 * the incoming RecordTypeCreationWizardMessage. OnAppeared first checks that the template can be
 * edited. It then runs SetupForEdit or SetupForNew, which fill the "based on" menu, work out a
 * parent group and seed colour and icon in the shared EditStyleViewModel. SelectOkCommand, enabled
 * by CanSelectOk, calls Save: an edit only renames the type and applies the style, while a new
 * type goes through SaveNewForm. SaveNewForm can promote a leaf type into a group, then copies
 * fields from the template or adds default fields. The saved type, or for a promotion the new
 * group, is written back onto the message before the dialog hides.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Humanizer;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using System.Linq;
using TraitValueTypes = Galsanex.Storage.Model.TraitValueTypes;
#nullable enable

namespace Galsanex.ViewModel.RecordTypeDesign
{
    public class RecordTypeCreationWizardViewModel : ScreenViewModel<RecordTypeCreationWizardMessage>
    {
        /// <summary>
        /// Colour given to the blank option and to the built-in Point, Line and Area options. The
        /// SelectedTemplate setter checks it so that picking one of these does not overwrite the
        /// user's chosen colour and icon.
        /// </summary>
        public const string DefaultTypeColor = "#69797E";

        /// <summary>
        /// Marker set as the Description of the built-in Point, Line and Area menu entries.
        /// SelectedTemplate, SaveNewForm and InsertDefaultBasedOnTypes compare against it to
        /// recognise those entries, and it is appended to their text when a supplied type has the
        /// same reserved name.
        /// </summary>
        private readonly string _defaultFormDescription = "(default)";
        private readonly IAnalytics _analytics;
        private bool _allowBasedOnSelection = true;
        private IList<MenuItem<RecordType>>? _basedOnTemplateOptions;
        private AsyncRelayCommand? _closeCommand;
        private AsyncRelayCommand? _editFieldsCommand;
        private string? _formName;
        private string? _groupName;
        private string? _headerText;
        private bool _makeChild;
        private RecordType? _parentGroup;
        private string? _recordTypeLabel;
        private MenuItem<RecordType>? _selectedTemplate;
        private AsyncRelayCommand? _selectOkCommand;
        private bool _showGroupName;
        private bool _showMakeChildCheckbox;
        private bool _showRecordTypeName = true;
        private AsyncRelayCommand? _showIconPickerCommand;

        /// <summary>
        /// The blank option carries a null key, so choosing it leaves SaveNewForm without a
        /// template unless ParentGroup supplies one. The subscription keeps
        /// AllowAdditionalStyleOptions in step with the style editor.
        /// </summary>
        public RecordTypeCreationWizardViewModel(ITemplateStorage storage, ILogger logger, IAnalytics analytics)
            : base(logger)
        {
            _analytics = analytics;
            Storage = storage;
            BlankTemplateOption = new MenuItem<RecordType>(OnBasedOnRecordTypeSelected, default(RecordType), Properties.StringResources.RecordType_BlankRecordType, AppIcon.Circle)
            {
                Color = DefaultTypeColor
            };
            StyleViewModel = new EditStyleViewModel(analytics, storage, logger);
            StyleViewModel.PropertyChanged += OnStyleViewModelPropertyChanged;
        }

        /// <summary>
        /// Only these four editability flags feed AllowAdditionalStyleOptions, so any other
        /// property change from the style editor is ignored here.
        /// </summary>
        private void OnStyleViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(StyleViewModel.IsLineStyleEditable)
                or nameof(StyleViewModel.IsStrokeThicknessEditable)
                or nameof(StyleViewModel.IsScaleEditable)
                or nameof(StyleViewModel.IsOpacityEditable))
            {
                OnPropertyChanged(nameof(AllowAdditionalStyleOptions));
            }
        }

        public bool AllowBasedOnSelection
        {
            get => _allowBasedOnSelection;
            set => SetProperty(ref _allowBasedOnSelection, value);
        }

        public IList<MenuItem<RecordType>>? BasedOnTemplateOptions
        {
            get => _basedOnTemplateOptions;
            set => SetProperty(ref _basedOnTemplateOptions, value);
        }

        /// <summary>
        /// Key is null; InsertDefaultBasedOnTypes always places it first, and ParentGroup rewrites
        /// its text with the group name.
        /// </summary>
        public MenuItem<RecordType> BlankTemplateOption { get; }

        /// <summary>
        /// Commands are created lazily on first access. The setters use
        /// _selectOkCommand?.InvalidateCanExecute, so they do nothing until the view has bound
        /// SelectOkCommand.
        /// </summary>
        public AsyncRelayCommand CloseCommand => _closeCommand ??= new AsyncRelayCommand(Close);

        public AsyncRelayCommand EditFieldsCommand => _editFieldsCommand ??= new AsyncRelayCommand(ShowFormEdit);
        public AsyncRelayCommand ShowIconPickerCommand => _showIconPickerCommand ??= new AsyncRelayCommand(ShowPickList);

        /// <summary>
        /// The picker works on the same SelectableIcons list, so its choice is read back afterwards
        /// from the IsSelected flags. SelectedIcon is assigned only when a different item ends up
        /// selected, so cancelling or re-picking the current icon leaves the style editor
        /// untouched. If SelectableIcons is null, nothing changes.
        /// </summary>
        private async Task ShowPickList()
        {
            MenuItem? selectedIcon = StyleViewModel.SelectedIcon;
            IList<MenuItem>? selectableIcons = StyleViewModel.SelectableIcons;
#pragma warning disable CS8604 // Possible null reference argument.
            var msg = new IconPickerMessage(selectedIcon, selectableIcons);
            await msg.Show().ConfigureAwait(false);
            var icon = selectableIcons?.FirstOrDefault(i => i.IsSelected);
            if (icon != null && !ReferenceEquals(icon, selectedIcon))
                StyleViewModel.SelectedIcon = icon;
#pragma warning restore CS8604 // Possible null reference argument.
        }

        public string? FormName
        {
            get => _formName;
            set
            {
                // An empty name can disable OK (see CanSelectOk), so the command is re-evaluated
                // whenever the name actually changes.
                if (SetProperty(ref _formName, value))
                {
                    _selectOkCommand?.InvalidateCanExecute();
                }
            }
        }

        /// <summary>
        /// Taken from the message in OnAppeared; a non-null value switches Save, SaveNewForm's
        /// caller and ShowFormEdit into edit mode.
        /// </summary>
        public RecordType? RecordTypeToEdit { get; private set; }

        public string? GroupName
        {
            get => _groupName;
            set => SetProperty(ref _groupName, value);
        }

        /// <summary>
        /// Precedence is the message's HeaderText, then a value set here, then the default
        /// resource. While the message supplies a header, setting this only changes the backing
        /// field and not what is shown.
        /// </summary>
        public string HeaderText
        {
            get => Message?.HeaderText ?? _headerText ?? Properties.StringResources.NewRecordType;
            set => SetProperty(ref _headerText, value);
        }

        public bool MakeChild
        {
            get => _makeChild;
            set => SetProperty(ref _makeChild, value);
        }

        /// <summary>
        /// Setting a non-null group rewrites the header, label and blank option text from the
        /// group's name. For example, a group named "Trees" gives a header built from "Tree" and a
        /// label built from "Trees". Setting null leaves the earlier texts in place.
        /// </summary>
        public RecordType? ParentGroup
        {
            get => _parentGroup;
            set
            {
                if (SetProperty(ref _parentGroup, value) && value != null)
                {
                    HeaderText = string.Format(Properties.StringResources.Common_NewTypeFormat, value.Name.Singularize());
                    RecordTypeLabel = string.Format(Properties.StringResources.Common_TypeLabelFormat, value.Name);
                    BlankTemplateOption.Text = string.Format(Properties.StringResources.Wizard_NewRecordType, value.Name);
                }
            }
        }

        public string? RecordTypeLabel
        {
            // Falls back to "Type" until ParentGroup or a caller sets a label.
            get => _recordTypeLabel ?? "Type";
            set => SetProperty(ref _recordTypeLabel, value);
        }

        /// <summary>
        /// When the value actually changes, the loop dereferences BasedOnTemplateOptions, so the
        /// options list must already be set. Each menu item's IsSelected flag is then made to match
        /// the single selected reference.
        /// </summary>
        public MenuItem<RecordType>? SelectedTemplate
        {
            get => _selectedTemplate;
            set
            {
                if (SetProperty(ref _selectedTemplate, value))
                {
                    foreach (MenuItem<RecordType>? i in BasedOnTemplateOptions!)
                    {
                        i.IsSelected = ReferenceEquals(value, i);
                    }
                    _selectOkCommand?.InvalidateCanExecute();
                    // The make-child checkbox appears only for a real existing type: not the blank
                    // entry, not a built-in "(default)" entry, and not in Subsection mode. For
                    // example, selecting the built-in Line entry hides it, while selecting a
                    // supplied type shows it.
                    ShowMakeChildCheckbox = !ReferenceEquals(value, BlankTemplateOption) && value?.Description != _defaultFormDescription && Message?.RecordTypeMode != RecordTypeCreationWizardMessage.RecordTypeWizardMode.Subsection;
                    if (value != null)
                    {
                        // Only a template with its own colour that is not a built-in entry pushes
                        // its icon and colour into the style editor. A value missing from the
                        // selectable lists keeps the current selection instead of clearing it.
                        if (value.Color != DefaultTypeColor && value.Description != _defaultFormDescription)
                        {
                            StyleViewModel.SelectedIcon = StyleViewModel.SelectableIcons!.FirstOrDefault(i => i.Icon == value.Icon) ?? StyleViewModel.SelectedIcon;
                            StyleViewModel.SelectedColor = StyleViewModel.SelectableColors!.FirstOrDefault(i => i.Color == value.Color) ?? StyleViewModel.SelectedColor;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// CanSelectOk is re-checked when FormName or SelectedTemplate changes.
        /// </summary>
        public AsyncRelayCommand SelectOkCommand => _selectOkCommand ??= new AsyncRelayCommand(SelectOk, CanSelectOk);

        public bool ShowGroupName
        {
            get => _showGroupName;
            set => SetProperty(ref _showGroupName, value);
        }

        public bool ShowMakeChildCheckbox
        {
            get => _showMakeChildCheckbox;
            set => SetProperty(ref _showMakeChildCheckbox, value);
        }

        public bool ShowRecordTypeName
        {
            get => _showRecordTypeName;
            set => SetProperty(ref _showRecordTypeName, value);
        }

        public ITemplateStorage Storage { get; }
        public EditStyleViewModel StyleViewModel { get; }
        /// <summary>
        /// Decides in ApplyFormStyle whether the whole committed StyleData replaces the type's
        /// style, or only colour and icon are patched.
        /// </summary>
        public bool AllowAdditionalStyleOptions => StyleViewModel.IsLineStyleEditable || StyleViewModel.IsOpacityEditable || StyleViewModel.IsStrokeThicknessEditable || StyleViewModel.IsScaleEditable;

        /// <summary>
        /// If the template cannot be edited, the dialog is hidden and no setup or analytics runs.
        /// Edit versus create is chosen by the message's RecordTypeToEdit. The message header is
        /// copied into _headerText afterwards only when setup did not already set one.
        /// </summary>
        public override async Task OnAppeared(RecordTypeCreationWizardMessage message)
        {
            await base.OnAppeared(message).ConfigureAwait(false);

            if (!await Services.ProjectTemplateGuards.EnsureCanEditTemplate(Storage?.GetDataStorage()?.StorageInfo))
            {
                await message.Hide().ConfigureAwait(false);
                return;
            }

            RecordTypeToEdit = Message!.RecordTypeToEdit;
            if (RecordTypeToEdit != null)
            {
                SetupForEdit();
                await DetermineAdditionalStyleOptions().ConfigureAwait(false);
            }
            else
            {
                await SetupForNew().ConfigureAwait(false);
            }
            if (_headerText == null && Message.HeaderText != null)
                HeaderText = Message.HeaderText;
            _analytics.TrackEvent("Record Type Wizard", new Dictionary<string, string>
            {
                {"IsEdit", (RecordTypeToEdit != null).ToString()}
            });
        }

        /// <summary>
        /// Full style properties are loaded only when the edited type has at least one Attachment
        /// trait; otherwise the editor keeps its current flags. The change notification is raised
        /// in every case so the extra options section refreshes.
        /// </summary>
        private async Task DetermineAdditionalStyleOptions()
        {
            if (RecordTypeToEdit != null)
            {
                var allTraits = (await Storage!.GetTraits(RecordTypeToEdit)).ToList();
                if (allTraits.Any(t => t.DataType == DataType.Attachment))
                {
                    var props = EditStyleViewModel.GetStyleProperties(allTraits);
                    StyleViewModel.Load(props, RecordTypeToEdit.Style);
                }
            }

            OnPropertyChanged(nameof(AllowAdditionalStyleOptions));
        }

        /// <summary>
        /// Returns a modified copy through record "with" expressions and never mutates the
        /// argument. The full path commits the editor and takes all of StyleData. The simple path
        /// patches Color and Icon separately, each only when it differs. The icon comes from the
        /// selected shape when simple shapes are shown and one is chosen; otherwise SelectedIcon
        /// must be non-null.
        /// </summary>
        RecordType ApplyFormStyle(RecordType recordType)
        {
            if (AllowAdditionalStyleOptions)
            {
                StyleViewModel.CommitStyleData();
                recordType = recordType with { Style = StyleViewModel.StyleData! };
            }
            else
            {
                if (recordType.Color != (StyleViewModel.SelectedColor?.Color))
                {
                    recordType = recordType with { Style = recordType.Style with { Color = StyleViewModel.SelectedColor?.Color } };
                }
                int icon;
                if(StyleViewModel.ShowSimpleShapeOptions && StyleViewModel.SelectedShape != null)
                {
                    icon = (int) StyleViewModel.SelectedShape.Key.ToAppIcon();
                }
                else
                {
                    icon = (int) StyleViewModel.SelectedIcon!.Icon;
                }
                if (recordType.Icon != icon)
                {
                    recordType = recordType with { Style = recordType.Style with { Icon = icon } };
                }
            }
            return recordType;
        }

        /// <summary>
        /// Promotes an existing leaf type into a group in a fixed order. It inserts a copy as the
        /// group, updates the leaf to point at it, and copies the leaf's traits onto the group.
        /// Finally it retargets link traits that referenced the leaf so they reference the group.
        /// The group must be stored before the leaf and traits refer to it.
        /// </summary>
        private async Task<RecordType> CreateNewGroupForm(RecordType existingLeafRecordType)
        {
            Logger.LogInformation($"Creating {existingLeafRecordType.Name} as a group");
            var newGroupRecordType = existingLeafRecordType.Copy();
            // The name comes from GroupName when given; otherwise the leaf name is pluralised and
            // titleised, e.g. "tree" becomes "Trees". The description is cleared only when the
            // name changes.
            if (newGroupRecordType.Name != GroupName)
            {
                newGroupRecordType = newGroupRecordType with
                {
                    Name = String.IsNullOrWhiteSpace(GroupName) ? newGroupRecordType.Name!.Pluralize().Titleize() : GroupName,
                    Description = null
                };
            }

            // In Group mode the group starts from the leaf's style, with colour and icon replaced
            // by the wizard's picks; each falls back to the copy's own value when nothing is
            // picked.
            if (Message.RecordTypeMode == RecordTypeCreationWizardMessage.RecordTypeWizardMode.Group && newGroupRecordType.Style != StyleViewModel.StyleData)
            {
                newGroupRecordType = newGroupRecordType with
                {
                    Style = existingLeafRecordType.Style with
                    {
                        Color = StyleViewModel.SelectedColor?.Color ?? newGroupRecordType.Color,
                        Icon = (int?)StyleViewModel.SelectedIcon?.Icon ?? newGroupRecordType.Icon,
                    }
                };
            }
            await Storage!.Insert(newGroupRecordType).ConfigureAwait(false);
            existingLeafRecordType = existingLeafRecordType with { GroupParent = newGroupRecordType };
            await Storage!.Update(existingLeafRecordType).ConfigureAwait(false);
            // Exposes the created group to the caller; SaveNewForm's Group-mode check also accepts
            // this as proof that a group was assigned.
            Message.ResultGroup = newGroupRecordType;

            var existingLeafRecordTypeTraits = await Storage.GetRecordTypeTraits(existingLeafRecordType).ConfigureAwait(false);
            Logger.LogDebug($"Copying leaf record type traits from {existingLeafRecordType.Name} to the new group record type {newGroupRecordType.Name}");

            foreach (var existingLeafTrait in existingLeafRecordTypeTraits)
            {
                var adjustedTrait = existingLeafTrait.CopyToForm(newGroupRecordType);
                await Storage.Insert(adjustedTrait);
            }

            // Adjust the group reference for any linked traits that already exist
            var existingRelatedRecordTypes = await Storage.GetTraits(new TraitQuery { DataType = DataType.Link }).ConfigureAwait(false);
            // Counts retargeted link traits for the summary log only.
            var migrationCount = 0;
            foreach (var existingLinkTrait in existingRelatedRecordTypes)
            {
                var valueType = existingLinkTrait.ValueType;
                // Only link traits whose ValueType is null, 0 or 1 are candidates; any other value
                // is logged by its LinkValueTypes name and skipped.
                if (valueType != null && valueType != 0 && valueType != 1)
                {
                    Logger.LogDebug($"{existingLinkTrait.Name} will not be considered because it is a {(TraitValueTypes.LinkValueTypes)valueType.Value}");
                    continue;
                }

                var relatedRecordTypeId = existingLinkTrait.RelatedRecordTypeId;
                // Links aimed at any type other than the promoted leaf are left alone.
                if (relatedRecordTypeId != existingLeafRecordType.Id)
                {
                    continue;
                }

                Logger.LogDebug($"Updating recordType id on {existingLinkTrait.Name} ({existingLinkTrait.ReservedName ?? existingLinkTrait.Id}) to point to {newGroupRecordType.Name}");
                await Storage.Update(existingLinkTrait with { RelatedRecordTypeId = newGroupRecordType.Id });
                migrationCount++;
            }
            Logger.LogInformation($"Created new group recordType {newGroupRecordType.Name} and migrated {migrationCount} related recordTypes to point to new group");
            return newGroupRecordType;
        }

        #region SELECT_OK_CANCEL
        /// <summary>
        /// A name is required only while the name box is shown, and a colour is always required. A
        /// template is required only while selection is allowed, an icon only while the icon
        /// selector shows, and a shape only while shape options show. In Group mode the name box
        /// and template selection are both hidden, so an empty FormName with no template still
        /// enables OK.
        /// </summary>
        bool CanSelectOk()
        {
            if (string.IsNullOrEmpty(FormName) && ShowRecordTypeName)
                return false;
            if (StyleViewModel.SelectedColor == null)
                return false;
            if (AllowBasedOnSelection && SelectedTemplate == null)
                return false;
            if (StyleViewModel.ShowIconSelector && StyleViewModel.SelectedIcon == null)
                return false;
            if (StyleViewModel.ShowSimpleShapeOptions && StyleViewModel.SelectedShape == null)
                return false;
            return true;
        }

        /// <summary>
        /// Save runs inside the progress scope so the indicator is disposed before the dialog
        /// hides. If Save throws, Hide is not reached and ResultRecordType is not set.
        /// </summary>
        private async Task SelectOk()
        {
            // For edit, this currently does not actually check for changes

            await using (var pmsg = await ProgressMessage.ShowAsync().ConfigureAwait(false))
            {
                Message!.ResultRecordType = await Save().ConfigureAwait(false);
            }
            await Message!.Hide().ConfigureAwait(false);
        }

        /// <summary>
        /// Outside Group mode a missing name is logged and replaced with "&lt;no name&gt;". The
        /// template is the selected item's key, or ParentGroup when nothing is selected or the
        /// blank entry, whose key is null, is chosen. Editing changes only the name before the
        /// style is applied and the type is updated; creating builds a fresh type and defers to
        /// SaveNewForm.
        /// </summary>
        async Task<RecordType> Save()
        {
            if (FormName == null && Message.RecordTypeMode != RecordTypeCreationWizardMessage.RecordTypeWizardMode.Group)
            {
                Logger.LogError("No record type name given");
                FormName = "<no name>";
            }

            var basedOnTemplate = SelectedTemplate?.Key ?? ParentGroup;
            RecordType? recordType;
            if (RecordTypeToEdit != null)
            {
                recordType = RecordTypeToEdit with { Name = FormName! };
            }
            else
            {
                // With no name, as in Group mode, the template's name is pluralised and written
                // back to FormName, e.g. template "Tree" gives "Trees". The template must be
                // non-null on this path.
                var name = FormName ?? (FormName = basedOnTemplate!.Name.Pluralize());
                // The editor's StyleData is preferred over the template's style, then an empty
                // style; ApplyFormStyle then adjusts colour and icon on top.
                var style = StyleViewModel.StyleData ?? basedOnTemplate?.Style ?? StyleMetaData.Empty;
                recordType = new RecordType(name, style);
            }

            recordType = ApplyFormStyle(recordType);

            if (RecordTypeToEdit != null) // EDIT CASE
            {
                Logger.LogInformation($"Updating recordType {recordType.Name}");
                await Storage.Update(recordType).ConfigureAwait(false);
                _analytics.TrackEvent("Edit Record Type");
            }
            else // CREATE CASE
            {
                recordType = await SaveNewForm(recordType, basedOnTemplate).ConfigureAwait(false);
            }

            return recordType;
        }

        /// <summary>
        /// With a template and MakeChild set, the template is treated as the group: with no
        /// children it is promoted through CreateNewGroupForm, otherwise it is used directly.
        /// basedOnTemplate is then replaced by the fetched group parent, so metadata and fields
        /// below come from the group. Without MakeChild the parent is ParentGroup, which may be
        /// null.
        /// </summary>
        protected internal async Task<RecordType> SaveNewForm(RecordType recordType, RecordType? basedOnTemplate)
        {
            if (basedOnTemplate != null && MakeChild)
            {
                Logger.LogDebug($"Saving new recordType {recordType.Name} as a child of {basedOnTemplate.Name}");
                var group = basedOnTemplate;

                var childRecordTypes = await Storage.GetChildRecordTypes(group).ConfigureAwait(false);
                if (childRecordTypes.Count == 0)
                {
                    recordType = recordType with { GroupParent = await CreateNewGroupForm(group).ConfigureAwait(false) };
                }
                else
                {
                    recordType = recordType with { GroupParent = group };
                }

                basedOnTemplate = await recordType.FetchGroupParent().ConfigureAwait(false);
            }
            else
            {
                recordType = recordType with { GroupParent = ParentGroup };
            }

            // Trailing spaces are removed before the name is tracked and stored.
            recordType = recordType with { Name = recordType.Name.TrimEnd() };

            _analytics.TrackEvent("New Record Type", new Dictionary<string, string>
            {
                {"Based On", (basedOnTemplate != null).ToString()},
                {"Name", recordType.Name},
                {"Group", MakeChild.ToString()}
            });

            // Group mode stops here once a parent exists either on the type or on the message, and
            // returns null. SelectOk therefore stores null in ResultRecordType, and the caller
            // reads the group from ResultGroup.
            if (Message?.RecordTypeMode == RecordTypeCreationWizardMessage.RecordTypeWizardMode.Group)
            {
                Logger.LogInformation("Only the new group will be created");
                if (recordType.GroupParentId == null && Message.ResultGroup == null)
                {
                    throw new InvalidOperationException("Group was not assigned");
                }
                return null!;
            }

            Logger.LogInformation($"Creating a new recordType {recordType.Name}");

            // Special case for when recordType is a group blow away the workspacetype that was retrieved from the storage
            // this ensures that the new group will have the same workspace type as the one chosen by the user
            if (recordType.GroupParentId != null)
            {
                // The group's Workspace is copied into the new type's metadata, creating metadata
                // when the type has none.
                var originalGroup = await recordType.FetchGroupParent().ConfigureAwait(false);
                var workspaceType = originalGroup?.MetaData?.Workspace;
                if (workspaceType != null)
                {
                    recordType = recordType with { MetaData = (recordType.MetaData ?? new RecordTypeMetaData()) with { Workspace = workspaceType } };
                }
            }

            // When the template carries metadata that differs, the whole MetaData object is
            // replaced by the template's, including the Workspace assigned just above.
            if (recordType.MetaData != basedOnTemplate?.MetaData)
            {
                if (basedOnTemplate?.MetaData != null)
                {
                    Logger.LogDebug("Copying metadata from the based on template");
                    recordType = recordType with { MetaData = basedOnTemplate.MetaData };
                }
            }

            // The type is stored before any field links are created against it below.
            await Storage!.Insert(recordType).ConfigureAwait(false);

            if (basedOnTemplate != null)
            {
                // A built-in entry is recognised by the marker on either the selected menu item or
                // the template. Only the Point, Line and Area reserved names get the reserved
                // default fields and return early. Any other reserved name is logged and falls
                // through to copying the template's fields.
                if (SelectedTemplate?.Description == _defaultFormDescription || basedOnTemplate.Description == _defaultFormDescription)
                {
                    if (basedOnTemplate.ReservedName is "Point" or "Line" or "Area")
                    {
                        await AddDefaultFields(recordType, basedOnTemplate).ConfigureAwait(false);
                        return recordType;
                    }
                    Logger.LogError($"Unexpected default reserved recordType {basedOnTemplate.ReservedName}");
                }
                await CopyFields(recordType, basedOnTemplate).ConfigureAwait(false);
            }
            else
            {
                // Without a template, the new type gets the stored attachment (image) fields. Only the "Symbol Type" field keeps a description, and that
                // description gets a GIS prefix.
                await AddDefaultFields(recordType).ConfigureAwait(false);
            }

            return recordType;
        }

        /// <summary>
        /// Reads every stored trait through an empty TraitQuery and filters to Attachment traits in
        /// memory, linking each one to the new type.
        /// </summary>
        async Task AddDefaultFields(RecordType recordType)
        {
            await AddRecordTypeTraitsToForm(recordType, (await Storage.GetTraits(new TraitQuery())).Where(t => t.DataType is DataType.Attachment).Select(t => new RecordTypeTrait(recordType, t, null, null) with { MetaData = new RecordTypeTraitMetaData { DescriptionOverride = t.ReservedName == "Symbol Type" ? "(For GIS templates) " + t.Description : null } })).ConfigureAwait(false);
        }

        /// <summary>
        /// Takes the GisTemplate field links belonging to the reserved template and prefixes each
        /// description with the new type's name. For example, type "Hydrants" with field
        /// description "Location" gives "Hydrants Location". A stored trait with the same reserved
        /// name is reused; otherwise the template's trait is inserted first, and a trait with no
        /// reserved name is always inserted.
        /// </summary>
        async Task AddDefaultFields(RecordType recordType, RecordType reservedTemplate)
        {
            Logger.LogInformation($"Adding default record type fields from '{reservedTemplate.Name}' to new record type '{recordType.Name}'");
            var recordTypeTraitsToCopy = ReservedTraits.GisTemplate.OfType<RecordTypeTrait>().Where(f => f.RecordTypeId == reservedTemplate.Id)
                .Select(f => f with { MetaData = (f.MetaData ?? new RecordTypeTraitMetaData()) with { DescriptionOverride = recordType.Name + " " + (f.MetaData?.DescriptionOverride ?? f.Trait?.Description) } });
            var adjustedTraits = new List<RecordTypeTrait>();
            foreach (var recordTypeTrait in recordTypeTraitsToCopy)
            {
                Trait? trait = null;
                if (recordTypeTrait.Trait.ReservedName != null)
                {
                    trait = await Storage.LookupReservedAsync<Trait>(recordTypeTrait.Trait.ReservedName).ConfigureAwait(false);
                }
                if (trait == null)
                {
                    Logger.LogInformation("Adding reserved trait " + recordTypeTrait.Trait.Name + " because default recordType requires it");
                    await Storage.Insert(recordTypeTrait.Trait).ConfigureAwait(false);
                    adjustedTraits.Add(recordTypeTrait);
                }
                else
                {
                    Logger.LogDebug($"Reserved Trait '{trait.Name}' existed previously");
                    adjustedTraits.Add(recordTypeTrait.UpdateTrait(trait));
                }
            }
            await AddRecordTypeTraitsToForm(recordType, adjustedTraits).ConfigureAwait(false);
        }

        /// <summary>
        /// Copies every field link stored for the template onto the new type through
        /// AddRecordTypeTraitsToForm.
        /// </summary>
        async Task CopyFields(RecordType recordType, RecordType copyRecordType)
        {
            var recordTypeTraitsToCopy = await Storage.GetRecordTypeTraits(copyRecordType).ConfigureAwait(false);
            Logger.LogDebug($"Copying recordType traits from {copyRecordType.Name} onto {recordType.Name}");
            await AddRecordTypeTraitsToForm(recordType, recordTypeTraitsToCopy).ConfigureAwait(false);
        }

        /// <summary>
        /// Links are inserted one at a time in the order given; a failing insert stops the loop and
        /// leaves the earlier links stored.
        /// </summary>
        async Task AddRecordTypeTraitsToForm(RecordType recordType, IEnumerable<RecordTypeTrait> recordTypeTraitsToCopy)
        {
            foreach (var recordTypeTraitToCopy in recordTypeTraitsToCopy)
            {
                var formTrait = recordTypeTraitToCopy.CopyToForm(recordType);

                await Storage.Insert(formTrait).ConfigureAwait(false);
            }
        }

        async Task<RecordTypeTrait> CopyRecordTypeTrait(RecordTypeTrait recordTypeTraitToCopy, RecordType recordType)
        {
            Trait traitToCopy = (await Storage.LookupAsync<Trait>(recordTypeTraitToCopy.TraitId).ConfigureAwait(false))!;

            // clone the trait (deep copy)
            Trait newTrait = traitToCopy.Copy();
            if (traitToCopy.RelatedRecordTypeId != null)
            {
                var newRelatedRecordType = (await Storage.LookupAsync<RecordType>(traitToCopy.RelatedRecordTypeId).ConfigureAwait(false))!;
                newTrait = newTrait with { RelatedRecordTypeId = newRelatedRecordType.Id };
            }

            // add all traits to the  recordtype
            return recordTypeTraitToCopy.CopyToForm(recordType);
        }

        /// <summary>
        /// Disables template selection, then seeds colour and icon from the edited type,
        /// registering a custom entry when the value is not in the lists. A shape icon also selects
        /// the matching shape and the SimpleShape symbol type. The parent is preselected only if
        /// BasedOnTemplateOptions already holds it; otherwise SelectedTemplate stays null.
        /// </summary>
        private void SetupForEdit()
        {
            AllowBasedOnSelection = false;

            StyleViewModel.SelectedColor = StyleViewModel.SelectableColors!.FirstOrDefault(f => f.Color == RecordTypeToEdit!.Color) ?? AddCustomColor(RecordTypeToEdit);
            StyleViewModel.SelectedIcon = StyleViewModel.SelectableIcons!.FirstOrDefault(f => (int)f.Icon == RecordTypeToEdit!.Icon) ?? AddCustomIcon(RecordTypeToEdit);

            if (RecordTypeToEdit!.GetIcon().IsShapeIcon())
            {
                SimpleShapeType shapeType = RecordTypeToEdit.GetIcon().ToShapeType();
                StyleViewModel.SelectedShape = StyleViewModel.SelectableShapes?.FirstOrDefault(f => f.Key == shapeType);
                StyleViewModel.SelectedSymbolType = StyleViewModel.SelectableSymbolTypes?.FirstOrDefault(t => t.Key == SymbolType.SimpleShape);
            }

            FormName = RecordTypeToEdit.Name;

            if (RecordTypeToEdit.GroupParentId != null)
            {
                SelectedTemplate = BasedOnTemplateOptions?.FirstOrDefault(f => f.Key?.Id == RecordTypeToEdit.GroupParentId);
            }

            if (_headerText == null && RecordTypeToEdit != null)
            {
                HeaderText = string.Format(Properties.StringResources.EditFormat, RecordTypeToEdit.Name);
            }
        }

        /// <summary>
        /// Builds the menu from the message's BasedOnForms, registering any unseen icon or colour
        /// so each form's style can be selected, then prepends the blank and built-in entries. The
        /// parent comes from the message or is inferred from the forms, and the mode flags then
        /// decide which fields the dialog shows.
        /// </summary>
        private async Task SetupForNew()
        {
            SelectedTemplate = null;

            var basedOnForms = Message!.BasedOnForms ?? Array.Empty<RecordType>();
            List<MenuItem<RecordType>> options;
            if (basedOnForms.Length > 0)
            {
                options = basedOnForms.Select(f =>
                {
                    // Every based-on form is assumed to have an icon here.
                    AppIcon icon = (AppIcon)f.Icon!;
                    if (icon != AppIcon.Blank && !StyleViewModel.SelectableIcons!.Any(i => i.Icon == icon))
                    {
                        AddCustomIcon(icon);
                    }
                    if (StyleViewModel.SelectableColors!.All(c => c.Color != f.Color))
                    {
                        StyleViewModel.AddCustomColor(f.Color);
                    }
                    return CreateBasedOnFormItem(f, icon);
                }).ToList();
            }
            else
            {
                options = new List<MenuItem<RecordType>>();
            }

            InsertDefaultBasedOnTypes(options);

            BasedOnTemplateOptions = options;

            ParentGroup = Message.ParentGroup;

            AllowBasedOnSelection = options.Count > 0;

            bool makeGroup = Message?.RecordTypeMode == RecordTypeCreationWizardMessage.RecordTypeWizardMode.Group;

            // The parent is inferred only when two or more forms share the same non-null parent,
            // e.g. three forms whose GroupParentId are all 7 load record type 7; a single form is
            // not enough.
            if (ParentGroup == null && basedOnForms.Length > 1 && basedOnForms.All(f => f.GroupParentId == basedOnForms[0].GroupParentId && f.GroupParentId != null))
            {
                ParentGroup = await Storage!.LookupAsync<RecordType?>(basedOnForms.First().GroupParentId).ConfigureAwait(false);
            }

            // With no forms but a parent: a childless parent that holds records switches to group
            // mode, and a parent that already has children makes the new type its child. A
            // childless parent without records changes nothing here.
            if (basedOnForms.Length == 0 && ParentGroup != null)
            {
                var childRecordTypes = await Storage.GetChildRecordTypes(ParentGroup).ConfigureAwait(false);
                if (childRecordTypes.Count == 0)
                {
                    var hasData = await Storage.HasData(ParentGroup, recordsOnly: true);
                    if (hasData)
                    {
                        Logger.LogDebug($"The parent record type {ParentGroup.Name} is a leaf with data, so it would need to be made into a group");
                        makeGroup = true;
                        MakeChild = true;
                    }
                }
                else
                {
                    Logger.LogDebug($"New record type will become a child of existing group {ParentGroup.Name}");
                    MakeChild = true;
                }
            }

            // Group mode hides the name box and template choice, shows the group name, and
            // defaults that name from the parent via ToUpperPlural.
            if (makeGroup)
            {
                MakeChild = true;
                ShowMakeChildCheckbox = false;
                ShowGroupName = true;
                ShowRecordTypeName = false;
                HeaderText = Properties.StringResources.NewRecordGroup;
                AllowBasedOnSelection = false;
                if (GroupName == null && ParentGroup != null)
                {
                    GroupName = StartScreenViewModel.ToUpperPlural(ParentGroup.Name);
                }
            }
            else if (Message?.RecordTypeMode == RecordTypeCreationWizardMessage.RecordTypeWizardMode.Subsection)
            {

                // Subsection mode hides the make-child and group controls and the symbol type, and
                // preselects the blank entry.
                ShowMakeChildCheckbox = false;
                ShowGroupName = false;
                ShowRecordTypeName = true;
                ShowGroupName = false;
                StyleViewModel.ShowSymbolType = false;
                HeaderText = Message.HeaderText;
                if (BlankTemplateOption != null)
                {
                    SelectedTemplate = BlankTemplateOption;
                }
            }

            if (ParentGroup != null)
            {
                // A parent supplies the starting colour and icon, and the blank entry is
                // preselected when nothing else is. Without a parent, only style values still
                // missing are filled at random.
                StyleViewModel.SelectedColor = StyleViewModel.SelectableColors!.FirstOrDefault(f => f.Color == ParentGroup.Color) ?? AddCustomColor(ParentGroup);
                StyleViewModel.SelectedIcon = StyleViewModel.SelectableIcons!.FirstOrDefault(f => (int)f.Icon == ParentGroup.Icon) ?? AddCustomIcon(ParentGroup);
                if (SelectedTemplate == null && BlankTemplateOption != null)
                {
                    SelectedTemplate = BlankTemplateOption;
                }
            }
            else if (StyleViewModel.SelectedColor == null || StyleViewModel.SelectedIcon == null)
            {
                // Chosen at random
                var random = new Random();
                if (StyleViewModel.SelectedColor == null)
                {
                    StyleViewModel.SelectedColor = StyleViewModel.SelectableColors![random.Next(0, StyleViewModel.SelectableColors!.Count - 1)];
                }
                if (StyleViewModel.SelectedIcon == null)
                {
                    StyleViewModel.SelectedIcon = StyleViewModel.SelectableIcons![random.Next(0, StyleViewModel.SelectableIcons!.Count - 1)];
                }
            }
        }

        /// <summary>
        /// Each item is keyed by its record type and selects itself through
        /// OnBasedOnRecordTypeSelected; icon and colour default to the type's own.
        /// </summary>
        private MenuItem<RecordType> CreateBasedOnFormItem(RecordType f, AppIcon? icon = null, string? description = null, string? color = null)
        {
            return new MenuItem<RecordType>(OnBasedOnRecordTypeSelected, f, f.Name, icon ?? f.GetIcon())
            {
                Color = color ?? f.Color,
                Description = description
            };
        }

        /// <summary>
        /// Notes which of the reserved names Point, Line and Area already appear among the supplied
        /// options, stopping once all three are found. Each Insert(0, ...) pushes earlier inserts
        /// down, so the final order is Blank, Point, Line, Area, then the supplied types. A
        /// built-in entry whose name is already supplied gets " (default)" appended to its text so
        /// the two can be told apart.
        /// </summary>
        private void InsertDefaultBasedOnTypes(List<MenuItem<RecordType>> basedOnOptions)
        {
            var foundPoint = false;
            var foundLine = false;
            var foundArea = false;
            foreach (var templateOption in basedOnOptions)
            {
                switch (templateOption.Key?.ReservedName)
                {
                    case "Point":
                        foundPoint = true;
                        break;
                    case "Line":
                        foundLine = true;
                        break;
                    case "Area":
                        foundArea = true;
                        break;
                }
                if (foundPoint && foundLine && foundArea)
                    break;
            }

            var builtInRecordTypes = ReservedTraits.GisTemplate.Forms;

            MenuItem<RecordType> areaBaseOption = CreateBasedOnFormItem(builtInRecordTypes.Area, null, _defaultFormDescription, DefaultTypeColor);
            basedOnOptions.Insert(0, areaBaseOption);
            if (foundArea)
                areaBaseOption.Text = areaBaseOption.Text + " " + _defaultFormDescription;
            MenuItem<RecordType> lineBaseOption = CreateBasedOnFormItem(builtInRecordTypes.Line, null, _defaultFormDescription, DefaultTypeColor);
            basedOnOptions.Insert(0, lineBaseOption);
            if (foundLine)
                lineBaseOption.Text = lineBaseOption.Text + " " + _defaultFormDescription;
            MenuItem<RecordType> pointBaseOption = CreateBasedOnFormItem(builtInRecordTypes.Point, null, _defaultFormDescription, DefaultTypeColor);
            basedOnOptions.Insert(0, pointBaseOption);
            if (foundPoint)
                pointBaseOption.Text = pointBaseOption.Text + " " + _defaultFormDescription;

            basedOnOptions.Insert(0, BlankTemplateOption);
        }

        /// <summary>
        /// Returns null when the type or its icon is null; SelectedIcon can then stay null and
        /// CanSelectOk blocks OK while the icon selector is shown.
        /// </summary>
        private MenuItem? AddCustomIcon(RecordType? recordTypeToEdit)
        {
            if (recordTypeToEdit?.Icon is not int iconInt)
                return null;

            AppIcon icon = (AppIcon)iconInt;
            return AddCustomIcon(icon);
        }

        private MenuItem? AddCustomIcon(AppIcon icon)
        {
            return StyleViewModel.AddCustomIcon((int)icon);
        }

        /// <summary>
        /// Delegates to the style editor with the type's colour.
        /// </summary>
        private MenuItem? AddCustomColor(RecordType recordTypeToEdit)
        {
            return StyleViewModel.AddCustomColor(recordTypeToEdit.Color);
        }

        #endregion

        #region Edit Form
        /// <summary>
        /// Does nothing unless editing. The wizard hides before the field editor opens, and
        /// ResultRecordType is not set on this path.
        /// </summary>
        private async Task ShowFormEdit()
        {
            if (RecordTypeToEdit == null)
                return;
            await Message!.Hide().ConfigureAwait(false);
            var editMessage = new EditRecordTypeMessage(RecordTypeToEdit);
            await editMessage.Show().ConfigureAwait(false);
        }
        #endregion

        /// <summary>
        /// Routes menu clicks through the SelectedTemplate setter so selection flags, the checkbox
        /// and the OK state all update.
        /// </summary>
        private void OnBasedOnRecordTypeSelected(MenuItem<RecordType> obj)
        {
            SelectedTemplate = obj;
        }

        /// <summary>
        /// Hides the dialog without saving, leaving ResultRecordType unset.
        /// </summary>
        Task Close()
        {
            return Message!.Hide();
        }
    }
}
