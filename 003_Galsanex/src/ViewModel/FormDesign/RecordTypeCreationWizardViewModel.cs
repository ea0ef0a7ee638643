/*
 * Runs a wizard that either edits an existing record type's name and style or creates a new one,
 * starting from nothing, a user form, a default Point, Line or Area form, or inside a group.
 * OnAppeared reads the incoming message and calls SetupForEdit or SetupForNew, which fill the
 * template options and seed the shared StyleViewModel. SelectOkCommand is enabled by CanSelectOk
 * and calls Save, which builds the record type, applies the style through ApplyFormStyle, and then
 * either updates storage or hands off to SaveNewForm. SaveNewForm may turn a leaf parent into a
 * group, inserts the type, copies or adds its fields, and fixes any relationship the message asks
 * for. Results go back on the message as ResultRecordType and ResultGroup, so Message must be in
 * place before any command runs.
 */
namespace Galsanex.ViewModel.FormDesign
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using AsyncAwaitBestPractices.MVVM;

    using GalaSoft.MvvmLight;

    using Humanizer;

    using LorroMex.Logging;

    using Mvvm.Core.Notification;
    using Mvvm.Core.Serialization.String;
    using Mvvm.Core.ViewModel;

    using Galsanex.Ioc;
    using Galsanex.Model;
    using Galsanex.Storage.Exceptions;
    using Galsanex.Storage.Migration.Migrator;
    using Galsanex.Storage.Model;
    using Galsanex.Storage.Model.MetaData;
    using Galsanex.Storage.Model.Query;
    using Galsanex.Storage.Template;

    /// <summary>
    /// View model for the wizard that creates or edits a record type.
    /// </summary>
    public class RecordTypeCreationWizardViewModel : ScreenViewModel<RecordTypeCreationWizardMessage>
    {
        /// <summary>
        /// Colour given to the blank option and to the default Point, Line and Area options; the
        /// SelectedTemplate setter treats an option with this colour as having no style of its own
        /// to copy into StyleViewModel.
        /// </summary>
        public const string DefaultTypeColor = "#69797E";
        private readonly IAnalytics _analytics;

        /// <summary>
        /// Marker stored as the Description of the default Point, Line and Area options;
        /// SelectedTemplate, SaveNewForm and InsertDefaultBasedOnTypes compare against it to tell
        /// those reserved templates apart from user forms.
        /// </summary>
        private readonly string _defaultFormDescription = "(default)";

        /// <summary>
        /// Starts true; SetupForEdit, group mode and SetupForNew can switch it off, and while it is
        /// true CanSelectOk demands a selected template.
        /// </summary>
        private bool _allowBasedOnSelection = true;

        private IList<MenuItem<RecordType>> _basedOnTemplateOptions;

        private AsyncCommand _closeCommand;

        private AsyncCommand _editFieldsCommand;

        private string _formName;

        private string _groupName;

        private string _headerText;

        private bool _makeChild;

        private RecordType _parentGroup;

        private string _recordTypeLabel;

        private MenuItem<RecordType> _selectedTemplate;

        private AsyncCommand _selectOkCommand;

        private bool _showGroupName;

        private bool _showMakeChildCheckbox;

        private bool _showRecordTypeName = true;

        /// <summary>
        /// Builds the blank option and the StyleViewModel that holds every style choice, and
        /// subscribes to its changes so AllowAdditionalStyleOptions stays current.
        /// </summary>
        public RecordTypeCreationWizardViewModel(ITemplateStorage storage, ILogger logger, IAnalytics analytics)
        {
            this._analytics = analytics;
            this.Storage = storage;
            this.Logger = logger;

            // No key argument is passed here, unlike CreateBasedOnFormItem, which passes the
            // record type as the key; Save reads the key through SelectedTemplate?.Key and falls
            // back to ParentGroup.
            this.BlankTemplateOption = new MenuItem<RecordType>(this.OnBasedOnFormTypeSelected,
                text: "Blank form",
                icon: AppIcon.NewMenuIcon)
                { Color = DefaultTypeColor };
            this.StyleViewModel = new EditStyleViewModel(analytics, storage, logger);
            this.StyleViewModel.PropertyChanged += this.OnStyleViewModelPropertyChanged;
        }

        /// <summary>
        /// AllowAdditionalStyleOptions is computed from these four StyleViewModel flags and has no
        /// setter, so a change to any of them must be re-announced here for bindings to refresh.
        /// </summary>
        private void OnStyleViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (string.Equals(e.PropertyName, nameof(EditStyleViewModel.IsLineStyleEditable))
                || string.Equals(e.PropertyName, nameof(EditStyleViewModel.IsStrokeThicknessEditable))
                || string.Equals(e.PropertyName, nameof(EditStyleViewModel.IsScaleEditable))
                || string.Equals(e.PropertyName, nameof(EditStyleViewModel.IsOpacityEditable)))
            {
                this.RaisePropertyChanged(nameof(this.AllowAdditionalStyleOptions));
            }
        }

        public bool AllowBasedOnSelection
        {
            get => this._allowBasedOnSelection;
            set => this.Set(ref this._allowBasedOnSelection, value);
        }

        public IList<MenuItem<RecordType>> BasedOnTemplateOptions
        {
            get => this._basedOnTemplateOptions;
            set => this.Set(ref this._basedOnTemplateOptions, value);
        }

        public MenuItem<RecordType> BlankTemplateOption { get; }

        public AsyncCommand CloseCommand => this._closeCommand ??= new AsyncCommand(this.Close);

        public AsyncCommand EditFieldsCommand => this._editFieldsCommand ??= new AsyncCommand(this.ShowFormEdit);

        public string FormName
        {
            get => this._formName;
            set
            {
                // Set returns true only when the value really changes; OK is then rechecked
                // because CanSelectOk requires a name. The command field is only created the first
                // time SelectOkCommand is read, so that read has to happen before the name
                // changes.
                if (this.Set(ref this._formName, value))
                {
                    this._selectOkCommand.InvalidateCanExecute();
                }
            }
        }

        public RecordType RecordTypeToEdit { get; private set; }

        public string GroupName
        {
            get => this._groupName;
            set => this.Set(ref this._groupName, value);
        }

        public string HeaderText
        {
            // Message.HeaderText takes precedence whenever it is present, so the local value only
            // shows when the message carries no header; "New Record Type" is the last fallback.
            get => this.Message?.HeaderText ?? this._headerText ?? "New Record Type";
            set => this.Set(ref this._headerText, value);
        }

        public ILogger Logger { get; }

        public bool MakeChild
        {
            get => this._makeChild;
            set => this.Set(ref this._makeChild, value);
        }

        public RecordType ParentGroup
        {
            get => this._parentGroup;
            set
            {
                // Only a real change to a non-null group relabels the wizard. Example: a group
                // named "Trees" gives header "New Tree Type", label "Trees type" and blank option
                // text "New Trees type".
                if (this.Set(ref this._parentGroup, value) && value != null)
                {
                    this.HeaderText = "New " + value.Name.Singularize() + " Type";
                    this.RecordTypeLabel = value.Name + " type";
                    this.BlankTemplateOption.Text = "New " + value.Name + " type";
                }
            }
        }

        public string RecordTypeLabel
        {
            // Falls back to "Type" until ParentGroup sets a group-specific label.
            get => this._recordTypeLabel ?? "Type";
            set => this.Set(ref this._recordTypeLabel, value);
        }

        public MenuItem<RecordType> SelectedTemplate
        {
            get => this._selectedTemplate;
            set
            {
                if (this.Set(ref this._selectedTemplate, value))
                {
                    // Keeps only the chosen option marked as selected; this loop needs
                    // BasedOnTemplateOptions to be non-null whenever the value really changes.
                    foreach (var option in this.BasedOnTemplateOptions)
                    {
                        option.IsSelected = value == option;
                    }

                    this._selectOkCommand.InvalidateCanExecute();

                    // The make-child checkbox is offered only when a user form is the template:
                    // not for the blank option, not for a default reserved form, and never in
                    // subsection mode.
                    this.ShowMakeChildCheckbox = value != this.BlankTemplateOption
                        && value?.Description != this._defaultFormDescription
                        && this.Message?.RecordTypeMode != RecordTypeCreationWizardMessage.RecordTypeWizardMode.Subsection;

                    // An option with its own style seeds StyleViewModel with the matching
                    // selectable icon and colour; if no selectable entry matches, the current
                    // selection is kept.
                    if (value != null && value.Color != DefaultTypeColor && value.Description != this._defaultFormDescription)
                    {
                        this.StyleViewModel.SelectedIcon = this.StyleViewModel.SelectableIcons.FirstOrDefault(i => i.Icon == value.Icon) ?? this.StyleViewModel.SelectedIcon;
                        this.StyleViewModel.SelectedColor = this.StyleViewModel.SelectableColors.FirstOrDefault(i => i.Color == value.Color) ?? this.StyleViewModel.SelectedColor;
                    }
                }
            }
        }

        /// <summary>
        /// Save runs only while CanSelectOk passes; setters that affect that check call
        /// InvalidateCanExecute on this command.
        /// </summary>
        public AsyncCommand SelectOkCommand => this._selectOkCommand ??= new AsyncCommand(this.SelectOk, _ => this.CanSelectOk());

        public bool ShowGroupName
        {
            get => this._showGroupName;
            set => this.Set(ref this._showGroupName, value);
        }

        public bool ShowMakeChildCheckbox
        {
            get => this._showMakeChildCheckbox;
            set => this.Set(ref this._showMakeChildCheckbox, value);
        }

        public bool ShowRecordTypeName
        {
            get => this._showRecordTypeName;
            set => this.Set(ref this._showRecordTypeName, value);
        }

        public ITemplateStorage Storage { get; }

        public EditStyleViewModel StyleViewModel { get; }

        /// <summary>
        /// True when any extended style property is editable; in that case ApplyFormStyle takes the
        /// full committed StyleData rather than just colour and icon.
        /// </summary>
        public bool AllowAdditionalStyleOptions => this.StyleViewModel.IsLineStyleEditable ||
                                                   this.StyleViewModel.IsOpacityEditable ||
                                                   this.StyleViewModel.IsStrokeThicknessEditable ||
                                                   this.StyleViewModel.IsScaleEditable;

        public override async Task OnAppeared(RecordTypeCreationWizardMessage message)
        {
            await base.OnAppeared(message).ConfigureAwait(false);

            // After the base call, the message decides the mode: a RecordTypeToEdit means edit,
            // otherwise a new type is set up.
            this.RecordTypeToEdit = this.Message.RecordTypeToEdit;

            if (this.RecordTypeToEdit != null)
            {
                this.SetupForEdit();
                await this.DetermineAdditionalStyleOptions().ConfigureAwait(false);
            }
            else
            {
                await this.SetupForNew().ConfigureAwait(false);
            }

            // Copies the message header into the local field only when setup left none, so headers
            // set during setup such as "Edit X" or "New Record Group" are kept.
            if (this._headerText == null && this.Message.HeaderText != null)
            {
                this.HeaderText = this.Message.HeaderText;
            }

            // Records whether the wizard opened in edit mode, as the text of a bool.
            this._analytics.TrackEvent("Record Type Wizard",
                new Dictionary<string, string>()
                    { { "IsEdit", (this.RecordTypeToEdit != null).ToString() } });
        }

        /// <summary>
        /// Loads extended style properties for the edited type only when at least one of its traits
        /// has the Metadata data type; the change notification is raised either way so the binding
        /// reflects the loaded state.
        /// </summary>
        private async Task DetermineAdditionalStyleOptions()
        {
            if (this.RecordTypeToEdit != null)
            {
                var recordTypeTraits = await this.Storage.GetTraits(this.RecordTypeToEdit);
                List<Trait> traits = recordTypeTraits.ToList();

                if (traits.Any(t => t.DataType == DataType.Metadata))
                {
                    var styleProperties = EditStyleViewModel.GetStyleProperties(traits);
                    this.StyleViewModel.Load(styleProperties, this.RecordTypeToEdit.Style);
                }
            }

            this.RaisePropertyChanged(nameof(AllowAdditionalStyleOptions));
        }

        /// <summary>
        /// Works on immutable copies made with "with", so each step reassigns recordType; the value
        /// finally inserted is returned, or null in group mode.
        /// </summary>
        protected internal async Task<RecordType> SaveNewForm(RecordType recordType, RecordType basedOnTemplate)
        {
            // Placing the new type under its template: if the template has no child forms it is
            // still a leaf, so a new group is made from it and the new type goes under that group;
            // otherwise the template is already a group and becomes the parent.
            if (basedOnTemplate != null && this.MakeChild)
            {
                this.Logger.Debug("Saving new recordType " + recordType.Name + " as a child of " + basedOnTemplate.Name);
                var parent = basedOnTemplate;
                var existingChildForms = await this.Storage.GetChildForms(parent, false);

                if (existingChildForms.Count == 0)
                {
                    var newGroup = await this.CreateNewGroupForm(parent);
                    recordType = recordType with { GroupParent = newGroup };
                }
                else
                {
                    recordType = recordType with { GroupParent = parent };
                }

                // From here the template is the fetched group parent, so fields and metadata are
                // copied from the group rather than from the form first chosen.
                basedOnTemplate = await recordType.FetchGroupParent();
            }
            else
            {
                // Without make-child, the parent comes from ParentGroup, which may be null for a
                // top-level type.
                recordType = recordType with { GroupParent = this.ParentGroup };
            }

            // Only trailing spaces are removed, e.g. "Trees  " becomes "Trees"; leading spaces
            // stay.
            recordType = recordType with { Name = recordType.Name.TrimEnd() };

            this._analytics.TrackEvent(
                "New Record Type",
                new Dictionary<string, string>()
                {
                    { "Based On", (basedOnTemplate != null).ToString() },
                    { nameof(RecordType.Name), recordType.Name },
                    { "Group", this.MakeChild.ToString() }
                });

            // In group mode only the group is wanted. It must exist by now, either as the new
            // type's parent or as Message.ResultGroup set by CreateNewGroupForm, and the new type
            // itself is never inserted.
            if (this.Message?.RecordTypeMode == RecordTypeCreationWizardMessage.RecordTypeWizardMode.Group)
            {
                this.Logger.Info("Only the new group will be created");
                if (recordType.GroupParentId == null && this.Message.ResultGroup == null)
                {
                    throw new InvalidOperationException("Group was not assigned");
                }

                return null;
            }

            this.Logger.Info("Creating a new recordType " + recordType.Name);

            // A parent group's workspace metadata is carried onto the child, creating empty
            // metadata first if the child has none.
            if (recordType.GroupParentId != null)
            {
                var parent = await recordType.FetchGroupParent();
                var customIcon = parent?.MetaData?.Workspace;
                if (customIcon != null)
                {
                    recordType = recordType with { MetaData = (recordType.MetaData ?? new RecordTypeMetaData()) with { Workspace = customIcon } };
                }
            }

            // When the template has metadata that differs, it replaces the new type's metadata as
            // a whole, including any workspace set just above.
            if (recordType.MetaData != basedOnTemplate?.MetaData)
            {
                if (basedOnTemplate?.MetaData != null)
                {
                    this.Logger.Debug("Copying metadata from the based on template");

                    recordType = recordType with { MetaData = basedOnTemplate.MetaData };
                }
            }

            // The type is inserted before any fields are attached, because the copy helpers link
            // traits to it.
            await this.Storage.Insert(recordType);

            if (basedOnTemplate != null)
            {
                // Default reserved templates are recognised either by the selected option's marker
                // or by the template's own Description.
                if (this.SelectedTemplate?.Description == this._defaultFormDescription ||
                    basedOnTemplate.Description == this._defaultFormDescription)
                {
                    switch (basedOnTemplate.ReservedName)
                    {
                        // Point, Line and Area take the reserved field set and return early; any
                        // other reserved name is logged and then falls through to a plain field
                        // copy.
                        case "Point" or "Line" or "Area":
                            // Reserved default forms have some special fields, so we'll copy those
                            await this.AddDefaultFields(recordType, basedOnTemplate);
                            
                            return recordType;
                        default:
                            this.Logger.Error("Unexpected default reserved recordType " + basedOnTemplate.ReservedName);
                            break;
                    }
                }

                await this.CopyFields(recordType, basedOnTemplate);
            }
            else
            {
                // With no template at all, the type gets only the default Name field.
                await this.AddDefaultFields(recordType);
            }

            return recordType;
        }

        /// <summary>
        /// Each check matches something the user must fill in; the name is required only while it
        /// is shown, and group mode hides it.
        /// </summary>
        private bool CanSelectOk()
        {
            if (string.IsNullOrEmpty(this.FormName) && this.ShowRecordTypeName)
            {
                return false;
            }

            if (this.StyleViewModel.SelectedColor == null)
            {
                return false;
            }

            if (this.AllowBasedOnSelection && this.SelectedTemplate == null)
            {
                return false;
            }

            if (this.StyleViewModel.ShowIconSelector && this.StyleViewModel.SelectedIcon == null)
            {
                return false;
            }

            if (this.StyleViewModel.ShowSimpleShapeOptions && this.StyleViewModel.SelectedShape == null)
            {
                return false;
            }

            return true;
        }

        private async Task SelectOk()
        {
            // The progress notification is disposed before the wizard hides, and the saved type
            // (null in group mode) is left on the message as the result.
            await using (await ProgressMessage.ShowAsync(priority: default(NotificationPriority)).ConfigureAwait(false))
            {
                var msg = this.Message;
                msg.ResultRecordType = await this.Save().ConfigureAwait(false);
            }

            await this.Message.Hide().ConfigureAwait(false);
        }

        private async Task<RecordType> Save()
        {
            // A missing name is replaced with "<no name>" so saving can go on, except in group
            // mode, where the name is derived further down.
            if (this.FormName == null && this.Message.RecordTypeMode != RecordTypeCreationWizardMessage.RecordTypeWizardMode.Group)
            {
                this.Logger.Error("No record type name given");
                this.FormName = "<no name>";
            }

            // Uses the selected option's record type, else ParentGroup; both can be null.
            var basedOnTemplate = this.SelectedTemplate?.Key ?? this.ParentGroup;

            RecordType newRecordType;
            // Editing keeps every property of the existing type and only replaces the name; the
            // style is applied afterwards.
            if (this.RecordTypeToEdit != null)
            {
                // Editing
                newRecordType = (RecordType)this.RecordTypeToEdit with
                    {
                        Name = this.FormName,
                    };
            }
            else
            {
                // Reached with a null name only in group mode; example: a template named "Tree"
                // gives "Trees".
                this.FormName ??= basedOnTemplate.Name.Pluralize();
                // The style falls back from the wizard's style data to the template's, then to
                // StyleMetaData.Empty.
                var style = this.StyleViewModel.StyleData ?? basedOnTemplate?.Style ?? StyleMetaData.Empty;

                newRecordType = new RecordType(
                    this.FormName,
                    style);
            }

            // ApplyFormStyle then overrides the style chosen above, in both the edit and the new
            // path.
            newRecordType = this.ApplyFormStyle(newRecordType);

            if (this.RecordTypeToEdit != null)
            {
                this.Logger.Info("Updating recordType " + newRecordType.Name);
                await this.Storage.Update(newRecordType);
                this._analytics.TrackEvent("Edit Record Type", null);
            }
            else
            {
                newRecordType = await this.SaveNewForm(newRecordType, basedOnTemplate);
            }

            return newRecordType;
        }

        private RecordType ApplyFormStyle(RecordType recordType)
        {
            // With extended options editable, pending edits are committed first so StyleData holds
            // them, and the whole style is replaced.
            if (this.AllowAdditionalStyleOptions)
            {
                this.StyleViewModel.CommitStyleData();
                recordType = recordType with { Style = this.StyleViewModel.StyleData };
                return recordType;
            }

            // Otherwise just apply the basic styles
            if (recordType.Color != this.StyleViewModel.SelectedColor.Color)
            {
                recordType = recordType with { Style = recordType.Style with { Color = this.StyleViewModel.SelectedColor.Color } };
            }

            // A simple shape, when offered and chosen, supplies the icon through its AppIcon
            // mapping; otherwise the selected icon is used and is expected to be set here.
            int icon;
            if (this.StyleViewModel.ShowSimpleShapeOptions && this.StyleViewModel.SelectedShape != null)
            {
                icon = (int)this.StyleViewModel.SelectedShape.Key.ToAppIcon();
            }
            else
            {
                icon = (int)this.StyleViewModel.SelectedIcon.Icon;
            }

            // Colour and icon are only rewritten when they differ, leaving the rest of the
            // existing style as it was.
            if (recordType.Icon != icon)
            {
                recordType = recordType with { Style = recordType.Style with { Icon = icon } };
            }

            return recordType;
        }

        /// <summary>
        /// Turns a leaf record type into a group: a copy becomes the new group, the leaf is moved
        /// under it, the leaf's traits are duplicated onto the group, and link traits that pointed
        /// at the leaf are redirected to the group.
        /// </summary>
        private async Task<RecordType> CreateNewGroupForm(RecordType existingLeafRecordType)
        {
            // Copy the existing leaf form into a new parent group
            this.Logger.Info("Creating " + existingLeafRecordType.Name + " as a group");
            var recordType = existingLeafRecordType.Copy();
            // The copy is renamed to GroupName, or, when that is blank, to the pluralised and
            // title-cased leaf name (e.g. "tree point" becomes "Tree Points"), and its description
            // is cleared.
            if (recordType.Name != this.GroupName)
            {
                recordType = recordType with
                                 {
                                     Name = string.IsNullOrWhiteSpace(this.GroupName)
                                                ? recordType.Name.Pluralize().Titleize()
                                                : this.GroupName,
                                     Description = null
                                 };
            }

            // In group mode the user's chosen colour and icon are laid over the leaf's style, each
            // keeping the copy's value when nothing is selected.
            if (this.Message.RecordTypeMode == RecordTypeCreationWizardMessage.RecordTypeWizardMode.Group &&
                recordType.Style != this.StyleViewModel.StyleData)
            {
                recordType = recordType with
                                 {
                                     Style = existingLeafRecordType.Style with
                                                 {
                                                     Color = this.StyleViewModel.SelectedColor?.Color ?? recordType.Color,
                                                     Icon = (int?)this.StyleViewModel.SelectedIcon?.Icon ?? recordType.Icon
                                                 }
                                 };
            }

            // The group is inserted before the leaf is updated to reference it, and it is
            // published as Message.ResultGroup for SaveNewForm's group-mode check.
            await this.Storage.Insert(recordType);
            existingLeafRecordType = (RecordType)existingLeafRecordType with { GroupParent = recordType };
            await this.Storage.Update(existingLeafRecordType);
            this.Message.ResultGroup = recordType;

            // Traits are read from the updated leaf, and each one is re-targeted at the group with
            // CopyToForm before it is inserted.
            var recordTypeTraits = await this.Storage.GetRecordTypeTraits(existingLeafRecordType);
            IEnumerable<RecordTypeTrait> formFieldsToCopy = recordTypeTraits;
            this.Logger.Debug("Copying leaf record type traits from " + existingLeafRecordType.Name + " to the new group record type " + recordType.Name);
            foreach (var formFieldToCopy in formFieldsToCopy)
            {
                var formFieldCopy = formFieldToCopy.CopyToForm(recordType);
                await this.Storage.Insert(formFieldCopy);
            }

            var alltraits = await this.Storage.GetTraits(new TraitQuery { DataType = DataType.RecordType });
            var counter = 0;
            // Scans every trait of DataType.RecordType; only traits whose value type is unset, a
            // single-record-type link or a polymorphic link are candidates.
            foreach (var trait in alltraits)
            {
                // Only migrate single record type and polymorphic links
                if (trait.ValueType.HasValue
                    && trait.ValueType != (int)TraitValueTypes.LinkValueTypes.SingleRecordType
                    && trait.ValueType != (int)TraitValueTypes.LinkValueTypes.PolymorphicLink)
                {
                    this.Logger.Debug(trait.Name + " will not be considered because it is a " + (TraitValueTypes.LinkValueTypes)trait.ValueType.Value);
                    continue;
                }

                // A candidate aimed at the leaf is redirected to the group; counter counts these
                // redirections for the log line.
                if (trait.RelatedRecordTypeId == existingLeafRecordType.Id)
                {
                    this.Logger.Debug(
                        $"Updating recordType id on {trait.Name} ({trait.ReservedName ?? trait.Id}) to point to {recordType.Name}");
                    await this.Storage.Update(trait with { RelatedRecordTypeId = recordType.Id });
                    counter++;
                }
            }

            this.Logger.Info(
                $"Created new group recordType {recordType.Name} and migrated {counter} related forms to point to new group");
            return recordType;
        }

        /// <summary>
        /// Gives a type built from nothing a single Name field, reusing the reserved "Name" trait
        /// when it exists as a string trait and inserting a new one otherwise; subsection mode adds
        /// nothing.
        /// </summary>
        private async Task AddDefaultFields(RecordType recordType)
        {
            // Subsections already copy
            if (this.Message?.RecordTypeMode == RecordTypeCreationWizardMessage.RecordTypeWizardMode.Subsection)
            {
                this.Logger.Debug("Subsections do not have any default fields");
                return;
            }

            var existingNameTrait = await this.Storage.LookupReservedAsync<Trait>("Name");
            if (existingNameTrait == null || existingNameTrait.DataType != DataType.String)
            {
                this.Logger.Info("Creating a default name field for recordType " + recordType.Name);

                existingNameTrait = new Trait(ReservedTraits.NameResource, DataType.String)
                {
                    ReservedName = "Name"
                };

                await this.Storage.Insert(existingNameTrait);
            }

            // Attached as a visible field through AddFormTraitsToForm, which also handles any
            // relationship trait the message asks for.
            var formField = existingNameTrait.ToRecordTypeTrait(recordType, isField: true);

            await this.AddFormTraitsToForm(recordType, new[] { formField });
        }

        /// <summary>
        /// Takes the template's field entries from ReservedTraits.GisTemplate by record type id;
        /// each underlying trait is reused when a reserved trait of that name is already stored,
        /// otherwise the template's trait is inserted first.
        /// </summary>
        private async Task AddDefaultFields(RecordType recordType, RecordType reservedTemplate)
        {
            this.Logger.Info($"Adding default record type fields from '{reservedTemplate.Name}' to new record type '{recordType.Name}'");

            // Special case. The forms are not copied because they hold special metadata,
            // but any additional fields a user specifies on a gis recordType do need to be copied.
            var defaultFields = ReservedTraits.GisTemplate.OfType<RecordTypeTrait>().Where(f => f.RecordTypeId == reservedTemplate.Id);

            var newFormFields = new List<RecordTypeTrait>();
            foreach (var formTrait in defaultFields)
            {
                Trait existing = null;
                // Traits without a reserved name are never looked up, so they are always inserted.
                if (formTrait.Trait.ReservedName != null)
                {
                    existing = await this.Storage.LookupReservedAsync<Trait>(formTrait.Trait.ReservedName);
                }

                if (existing == null)
                {
                    this.Logger.Info("Adding reserved trait " + formTrait.Trait.Name + " because default recordType requires it");
                    await this.Storage.Insert(formTrait.Trait);
                }
                else
                {
                    this.Logger.Debug($"Reserved Trait '{existing.Name}' existed previously");
                    // The field entry is rebound to the stored trait, so no second reserved trait
                    // of that name is created.
                    newFormFields.Add(formTrait.UpdateTrait(existing));
                    continue;
                }

                newFormFields.Add(formTrait);
            }

            await this.AddFormTraitsToForm(recordType, newFormFields);
        }

        /// <summary>
        /// Copies every record-type trait of the template onto the new type through
        /// AddFormTraitsToForm.
        /// </summary>
        private async Task CopyFields(RecordType recordType, RecordType copyRecordType)
        {
            var copyForms = await this.Storage.GetRecordTypeTraits(copyRecordType);
            IEnumerable<RecordTypeTrait> formFieldsToCopy = copyForms;

            this.Logger.Debug("Copying recordType traits from " + copyRecordType.Name + " onto " + recordType.Name);
            await this.AddFormTraitsToForm(recordType, formFieldsToCopy);
        }

        /// <summary>
        /// Copies each field and then makes sure the new type links to
        /// Message.RelationshipRecordType, if the message names one. Only the first copied link for
        /// which Storage.IsDescendent returns true is treated as that relationship, and it is
        /// repointed at RelationshipRecordType itself when it targets another id;
        /// copiedRelationship stops later links from being considered.
        /// </summary>
        private async Task AddFormTraitsToForm(RecordType recordType, IEnumerable<RecordTypeTrait> formTraitsToCopy)
        {
            var copiedRelationship = false;
            foreach (var recordTypeTraitToCopy in formTraitsToCopy)
            {
                var copiedFormTrait = await this.CopyFormTrait(recordTypeTraitToCopy, recordType);

                if (this.Message?.RelationshipRecordType != null &&
                    !copiedRelationship &&
                    recordTypeTraitToCopy.Trait.RelatedRecordTypeId != null)
                {
                    // The copy's own related id is preferred, with the source trait's as the
                    // fallback.
                    string relatedRecordTypeId =
                        copiedFormTrait.RelatedRecordTypeId ?? recordTypeTraitToCopy.Trait.RelatedRecordTypeId;

                    var isDescendent = await this.Storage.IsDescendent(this.Message.RelationshipRecordType, relatedRecordTypeId);
                    if (isDescendent)
                    {
                        // The copied trait points to the target recordType, so correct it back
                        copiedRelationship = true;

                        if (relatedRecordTypeId != this.Message.RelationshipRecordType.Id)
                        {
                            this.Logger.Info("Updating relationship on " + recordType.Name + "-" + recordTypeTraitToCopy.GetTraitName() + " to point to id " + this.Message.RelationshipRecordType.Id + " (" + this.Message.RelationshipRecordType.Name + ") instead of ID " + relatedRecordTypeId);
                            copiedFormTrait = copiedFormTrait with
                                                  {
                                                      RelatedRecordTypeId =
                                                          this.Message.RelationshipRecordType.Id
                                                  };
                            await this.Storage.Update(copiedFormTrait);
                        }
                    }
                }
            }

            // When no copied field served as the relationship, a single-record-type link trait
            // aimed at RelationshipRecordType is reused from storage or created, then attached to
            // the new type as a non-field entry.
            if (this.Message?.RelationshipRecordType != null && !copiedRelationship)
            {
                this.Logger.Info("Adding missing parent relationship to " + this.Message.RelationshipRecordType.Name +
                    " on " + recordType.Name);

                var existing =
                    await this.Storage.GetTraits(new TraitQuery
                                                     {
                                                         DataType = DataType.RecordType,
                                                         ValueType = (int)TraitValueTypes.LinkValueTypes.SingleRecordType,
                                                         RelatedRecordTypeId = this.Message.RelationshipRecordType.Id
                                                     });
                var existingRelationship = existing.FirstOrDefault();

                // If this recordType is a leaf, it won't have a relationship craeted yet
                if (existingRelationship == null)
                {
                    existingRelationship = new Trait(this.Message.RelationshipRecordType.Name, DataType.RecordType)
                    {
                        RelatedRecordTypeId = this.Message.RelationshipRecordType.Id
                    };
                    this.Logger.Warn("Creating a new relationship trait for " + existingRelationship.Name + " because an existing one could not be found");
                    await this.Storage.Insert(existingRelationship);
                }

                var relationship = existingRelationship.ToRecordTypeTrait(recordType, isField: false);
                await this.Storage.Insert(relationship);
            }
        }

        /// <summary>
        /// Subsection fields are not shared: the subsection record type is itself copied without
        /// data and described as "&lt;new type name&gt; &lt;copy name&gt;" (e.g. "Trees Notes"),
        /// and a new subsection trait links the new type to that copy. Every other field is copied
        /// to the new type and saved through NewTraitSetupViewModel.SaveNewFormTrait.
        /// </summary>
        private async Task<RecordTypeTrait> CopyFormTrait(
            RecordTypeTrait recordTypeTraitToCopy,
            RecordType recordType)
        {
            // The record-type trait's own related id wins over the underlying trait's.
            string id = recordTypeTraitToCopy.RelatedRecordTypeId ?? recordTypeTraitToCopy.Trait.RelatedRecordTypeId;

            if (ReservedTraits.IsSubsection(recordTypeTraitToCopy.Trait) && id != null)
            {
                var subsectionRecordType = await this.Storage.LookupAsync<RecordType>(id).ConfigureAwait(false);
                var subsectionFormCopy = await subsectionRecordType.CopySubsectionForm(
                                             this.Storage,
                                             this.Logger,
                                             this._analytics,
                                             includeData: false,
                                             modifyCopy: f => f with { Description = recordType.Name + " " + f.Name }).ConfigureAwait(false);
                return await subsectionFormCopy.CreateSubsectionFormTrait(recordTypeTraitToCopy.Trait, recordType, this.Storage, this.Logger).ConfigureAwait(false);
            }

            var copiedFormTrait = recordTypeTraitToCopy.CopyToForm(recordType);
            await NewTraitSetupViewModel.SaveNewFormTrait(copiedFormTrait, this.Storage).ConfigureAwait(false);

            return copiedFormTrait;
        }

        /// <summary>
        /// Edits never offer a based-on choice; colour and icon are matched against the selectable
        /// lists, and values not found are added as custom entries through StyleViewModel.
        /// </summary>
        private void SetupForEdit()
        {
            this.AllowBasedOnSelection = false;
            this.StyleViewModel.SelectedColor = this.StyleViewModel.SelectableColors.FirstOrDefault(f => f.Color == this.RecordTypeToEdit.Color) ?? this.AddCustomColor(this.RecordTypeToEdit);
            this.StyleViewModel.SelectedIcon = this.StyleViewModel.SelectableIcons.FirstOrDefault(f => (int)f.Icon == this.RecordTypeToEdit.Icon) ?? this.AddCustomIcon(this.RecordTypeToEdit);

            // Shape icons also pre-select the matching simple shape and the SimpleShape symbol
            // type, so ApplyFormStyle maps back to the same icon.
            if (this.RecordTypeToEdit.GetIcon().IsShapeIcon())
            {
                var shapeType = this.RecordTypeToEdit.GetIcon().ToShapeType();
                this.StyleViewModel.SelectedShape = this.StyleViewModel.SelectableShapes?.FirstOrDefault(f => f.Key == shapeType);
                this.StyleViewModel.SelectedSymbolType = this.StyleViewModel.SelectableSymbolTypes?.FirstOrDefault(t => t.Key == SymbolType.SimpleShape);
            }

            this.FormName = this.RecordTypeToEdit.Name;

            // Marks the option whose record type is the edited type's group parent, if such an
            // option is present.
            if (this.RecordTypeToEdit.GroupParentId != null)
            {
                this.SelectedTemplate = this.BasedOnTemplateOptions?.FirstOrDefault(
                    f => f.Key?.Id == this.RecordTypeToEdit.GroupParentId);
            }

            // "Edit <name>" is used only when no header was set before.
            if (this._headerText == null && this.RecordTypeToEdit != null)
            {
                this.HeaderText = "Edit " + this.RecordTypeToEdit.Name;
            }
        }

        /// <summary>
        /// Builds the template list from Message.BasedOnForms, works out whether the new type
        /// belongs in a group (possibly turning a leaf parent into one), switches the layout for
        /// group or subsection mode, and finally picks a starting colour and icon.
        /// </summary>
        private async Task SetupForNew()
        {
            this.SelectedTemplate = null;

            var basedOnForms = this.Message.BasedOnForms ?? Array.Empty<RecordType>();

            // Icons and colours of the offered forms that are missing from the selectable lists
            // are registered as custom entries while the list is built, because ToList runs the
            // projection at once; the Blank icon is never added.
            var basedOnOptions = basedOnForms.Length == 0
                                     ? new List<MenuItem<RecordType>>()
                                     : basedOnForms.Select(
                                         f =>
                                             {
                                                 AppIcon icon = (AppIcon)f.Icon;
                                                 if (icon != AppIcon.Blank && this.StyleViewModel.SelectableIcons.All(i => i.Icon != icon))
                                                 {
                                                     this.AddCustomIcon(icon);
                                                 }

                                                 if (this.StyleViewModel.SelectableColors.All(c => c.Color != f.Color))
                                                 {
                                                     this.StyleViewModel.AddCustomColor(f.Color);
                                                 }

                                                 return this.CreateBasedOnFormItem(f, icon);
                                             }).ToList();

            // Adds the blank option and the default Point, Line and Area options ahead of the user
            // forms.
            this.InsertDefaultBasedOnTypes(basedOnOptions);

            this.BasedOnTemplateOptions = basedOnOptions;

            // Setting ParentGroup also relabels the header and the blank option through its
            // setter.
            this.ParentGroup = this.Message.ParentGroup;
            this.AllowBasedOnSelection = basedOnOptions.Count > 0;

            var showGroupInfo = this.Message?.RecordTypeMode == RecordTypeCreationWizardMessage.RecordTypeWizardMode.Group;

            // If all of the based on forms have the same group,
            // we're probably editing a point within that group.
            if (this.ParentGroup == null &&
                basedOnForms.Length > 1 &&
                basedOnForms.All(f => f.GroupParentId == basedOnForms[0].GroupParentId && f.GroupParentId != null))
            {
                // Example: three offered forms all with group parent "G" and no group in the
                // message, so "G" is looked up and becomes ParentGroup; a single offered form is
                // not enough.
                this.ParentGroup = await this.Storage.LookupAsync<RecordType>(basedOnForms.First().GroupParentId);
            }

            // With no forms to base on, the parent decides: an existing group takes the new type
            // as a child, a childless parent with data switches to group mode, and a childless
            // parent without data leaves MakeChild off.
            if (basedOnForms.Length == 0 && this.ParentGroup != null)
            {
                var children = await this.Storage.GetChildForms(this.ParentGroup, false);
                if (children.Count == 0)
                {
                    var parentHasData = await this.Storage.HasData(this.ParentGroup, true);
                    if (parentHasData)
                    {
                        this.Logger.Debug("The parent recordType " + this.ParentGroup.Name + " is a leaf with data, so it would need to be made into a group");
                        showGroupInfo = true;
                        this.MakeChild = true;
                    }
                }
                else
                {
                    this.Logger.Debug("New recordType will become a child of existing group " + this.ParentGroup.Name);
                    this.MakeChild = true;
                }
            }

            // Group mode hides the type name and the checkbox, shows the group name and turns off
            // the template choice, which also removes CanSelectOk's name and template
            // requirements.
            if (showGroupInfo)
            {
                this.MakeChild = true;
                this.ShowMakeChildCheckbox = false;
                this.ShowGroupName = true;
                this.ShowRecordTypeName = false;
                this.HeaderText = "New Record Group";
                this.AllowBasedOnSelection = false;
                // The default group name comes from StartScreenViewModel.ToUpperPlural of the
                // parent's name, unless one is already set.
                if (this.GroupName == null && this.ParentGroup != null)
                {
                    this.GroupName = StartScreenViewModel.ToUpperPlural(this.ParentGroup.Name);
                }
            }
            else if (this.Message?.RecordTypeMode == RecordTypeCreationWizardMessage.RecordTypeWizardMode.Subsection)
            {
                // Subsection mode always starts from the blank option and hides the symbol-type
                // choice.
                this.ShowMakeChildCheckbox = false;
                this.ShowGroupName = false;
                this.ShowRecordTypeName = true;// Always show for subsections
                this.ShowGroupName = false;
                this.StyleViewModel.ShowSymbolType = false;
                this.HeaderText = this.Message.HeaderText;
                this.SelectedTemplate = this.BlankTemplateOption;
            }

            // Inside a group the new type takes the group's colour and icon (adding custom entries
            // when they are not selectable) and defaults to the blank template.
            if (this.ParentGroup != null)
            {
                this.StyleViewModel.SelectedColor = this.StyleViewModel.SelectableColors.FirstOrDefault(f => f.Color == this.ParentGroup.Color) ?? this.AddCustomColor(this.ParentGroup);
                this.StyleViewModel.SelectedIcon = this.StyleViewModel.SelectableIcons.FirstOrDefault(f => (int)f.Icon == this.ParentGroup.Icon) ?? this.AddCustomIcon(this.ParentGroup);
                if (this.SelectedTemplate == null && this.BlankTemplateOption != null)
                {
                    this.SelectedTemplate = this.BlankTemplateOption;
                }
            }
            else if (this.StyleViewModel.SelectedColor == null || this.StyleViewModel.SelectedIcon == null)
            {
                // Choose random options for them
                var random = new Random();
                if (this.StyleViewModel.SelectedColor == null)
                {
                    // Random.Next(0, Count) picks an index from 0 to Count - 1, so any selectable
                    // entry can be chosen.
                    this.StyleViewModel.SelectedColor = this.StyleViewModel.SelectableColors[random.Next(0, this.StyleViewModel.SelectableColors.Count)];
                }

                if (this.StyleViewModel.SelectedIcon == null)
                {
                    this.StyleViewModel.SelectedIcon = this.StyleViewModel.SelectableIcons[random.Next(0, this.StyleViewModel.SelectableIcons.Count)];
                }
            }
        }

        /// <summary>
        /// Uses the form as key and its name as text; icon and colour default to the form's own,
        /// and the description stays null unless given.
        /// </summary>
        private MenuItem<RecordType> CreateBasedOnFormItem(RecordType f, AppIcon? icon = null, string description = null, string color = null)
        {
            return new MenuItem<RecordType>(this.OnBasedOnFormTypeSelected, f, f.Name, icon ?? f.GetIcon())
            {
                Color = color ?? f.Color,
                Description = description
            };
        }

        /// <summary>
        /// Each Insert goes to index 0, so the final order is Blank, Point, Line, Area, then the
        /// user forms in their original order.
        /// </summary>
        private void InsertDefaultBasedOnTypes(List<MenuItem<RecordType>> basedOnOptions)
        {
            var hasPoint = false;
            var hasLine = false;
            var hasArea = false;
            // Finds which reserved forms are already among the offered options; the loop stops
            // early once all three have been seen.
            foreach (var option in basedOnOptions)
            {
                switch (option.Key?.ReservedName)
                {
                    case "Point":
                        hasPoint = true;
                        break;
                    case "Line":
                        hasLine = true;
                        break;
                    case "Area":
                        hasArea = true;
                        break;
                }

                if (hasPoint && hasLine && hasArea)
                {
                    // Nothing to do
                    break;
                }
            }

            var defaults = ReservedTraits.GisTemplate.Forms;

            // Add reserved forms for per-reservation-type editing
            var area = this.CreateBasedOnFormItem(defaults.Area, description: this._defaultFormDescription, color: DefaultTypeColor);
            basedOnOptions.Insert(0, area);
            // When that reserved form is already offered, the default copy gets " (default)" added
            // to its text so the two can be told apart, e.g. text X becomes "X (default)".
            if (hasArea)
            {
                // There are already some options that use the base form
                // of this type, so we'll add some additional text
                area.Text = area.Text + " " + this._defaultFormDescription;
            }

            var line = this.CreateBasedOnFormItem(defaults.Line, description: this._defaultFormDescription, color: DefaultTypeColor);
            basedOnOptions.Insert(0, line);
            if (hasLine)
            {
                // There are already some options that use the base form
                // of this type, so we'll add some additional text
                line.Text = line.Text + " " + this._defaultFormDescription;
            }

            var point = this.CreateBasedOnFormItem(defaults.Point, description: this._defaultFormDescription, color: DefaultTypeColor);
            basedOnOptions.Insert(0, point);
            if (hasPoint)
            {
                // There are already some options that use the base form
                // of this type, so we'll add some additional text
                point.Text = point.Text + " " + this._defaultFormDescription;
            }

            basedOnOptions.Insert(0, this.BlankTemplateOption);
        }

        /// <summary>
        /// Returns null for a missing record type or icon, which leaves SelectedIcon null in the
        /// callers' ?? chains.
        /// </summary>
        private MenuItem AddCustomIcon(RecordType recordTypeToEdit)
        {
            if (recordTypeToEdit?.Icon == null)
            {
                return null;
            }

            var icon = (AppIcon)recordTypeToEdit.Icon;
            return this.AddCustomIcon(icon);
        }

        private MenuItem AddCustomIcon(AppIcon icon)
        {
            return this.StyleViewModel.AddCustomIcon((int)icon);
        }

        private MenuItem AddCustomColor(RecordType recordTypeToEdit)
        {
            return this.StyleViewModel.AddCustomColor(recordTypeToEdit.Color);
        }

        /// <summary>
        /// Only does anything while editing: the wizard hides first, and then the field editor
        /// opens for the same record type.
        /// </summary>
        private async Task ShowFormEdit()
        {
            if (this.RecordTypeToEdit == null)
            {
                return;
            }

            await this.Message.Hide().ConfigureAwait(false);
            EditRecordTypeMessage editRecordTypeMessage = new EditRecordTypeMessage(this.RecordTypeToEdit, true);
            await editRecordTypeMessage.Show().ConfigureAwait(false);
        }

        /// <summary>
        /// Callback every option is built with, so choosing an option in the menu goes through the
        /// SelectedTemplate setter.
        /// </summary>
        private void OnBasedOnFormTypeSelected(MenuItem<RecordType> obj)
        {
            this.SelectedTemplate = obj;
        }

        /// <summary>
        /// Hides the wizard without saving and does not set ResultRecordType.
        /// </summary>
        private Task Close()
        {
            return this.Message.Hide();
        }
    }
}
