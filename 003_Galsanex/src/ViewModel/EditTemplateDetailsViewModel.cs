/*
 * Backs the template-details screen, where the user names and describes a template, picks an icon
 * and a color, and builds an ordered workflow of record types. OnAppeared copies the message's
 * template into the editable properties. It matches the template's icon and color against the
 * selectable lists or adds custom entries, and it resolves each hierarchy key to a record type.
 * The color and icon menu items call back into OnColorSelected and OnIconSelected. Their setters
 * keep the IsSelected flags and the icon tint in step and re-query the OK command, which requires
 * a non-empty name. SelectOk writes the edits into the template and storage and then hides the
 * screen; Close marks the message cancelled and hides it.
 */
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Properties;

namespace Galsanex.ViewModel
{
    public partial class EditTemplateDetailsViewModel : ScreenViewModel<EditTemplateDetailsMessage>
    {
        #region Private Data

        private readonly IAnalytics _analytics;
        private readonly ILocations _locations;
        private AsyncRelayCommand _addWorkflowItemCommand;
        private AsyncRelayCommand _closeCommand;
        private string _description;
        private string _headerText;
        private string _name;
        private IList<MenuItem> _selectableColors;
        private IList<MenuItem> _selectableIcons;
        private MenuItem _selectedColor;
        private MenuItem _selectedIcon;
        private bool? _showAdvancedFeatures;
        /// <summary>
        /// Ordered workflow steps. SelectOk turns each item's position in this collection into its
        /// hierarchy level.
        /// </summary>
        private ObservableCollection<ProjectHierarchyItem> _workflowItems;
        AsyncRelayCommand _selectOkCommand;
        AsyncRelayCommand _showIconPickerCommand;

        #endregion Private Data

        #region Construction

        public EditTemplateDetailsViewModel(ITemplateManager templateManager, IAnalytics analytics, IApplication app, ILocations locations, ILogger logger) : base(logger)
        {
            _analytics = analytics;
            _locations = locations;
            TemplateManager = templateManager;
            App = app;

            // Set up the color list then pick a random color.
            SelectableColors = SelectableIconsAndColors.GetSelectableColors(OnColorSelected);
            SelectableIcons = SelectableIconsAndColors.GetSelectableIcons(OnIconSelected);

            var random = new Random();
            // random.Next(0, Count) returns an index from 0 to Count-1, so a new template starts
            // with one of the listed colors. OnAppeared replaces it when the template already has
            // a color.
            SelectedColor = SelectableColors[random.Next(0, SelectableColors.Count)];
        }

        #endregion Construction

        #region Screen Data Properties

        /// <summary>
        /// Gets a reference to the template manager.
        /// </summary>
        public ITemplateManager TemplateManager { get; }

        /// <summary>
        /// Gets a reference to localized application management methods.
        /// </summary>
        public IApplication App { get; }

        /// <summary>
        /// Gets or sets the collection of colors that can be selected.
        /// </summary>
        public IList<MenuItem> SelectableColors
        {
            get => _selectableColors;
            private set => SetProperty(ref _selectableColors, value);
        }

        /// <summary>
        /// Gets or sets the collection of icons that can be selected.
        /// </summary>
        public IList<MenuItem> SelectableIcons
        {
            get => _selectableIcons;
            private set => SetProperty(ref _selectableIcons, value);
        }

        /// <summary>
        /// Gets or sets the currently selected icon.
        /// </summary>
        public MenuItem SelectedIcon
        {
            get => _selectedIcon;
            set
            {
                if (SetProperty(ref _selectedIcon, value))
                {
                    // Only the item that equals the new value keeps IsSelected set to true.
                    foreach (var item in this.SelectableIcons)
                        item.IsSelected = value == item;

                    if (SelectedColor is not null)
                        value.Color = SelectedColor.Color;

                    // Re-evaluates CanSelectOk so the OK command reflects the change.
                    _selectOkCommand.InvalidateCanExecute();
                }
            }
        }

        /// <summary>
        /// Gets or sets the currently selected icon color.
        /// </summary>
        public MenuItem SelectedColor
        {
            get => _selectedColor;
            set
            {
                if (SetProperty(ref _selectedColor, value))
                {
                    foreach (var item in this.SelectableColors)
                        item.IsSelected = value == item;

                    // A null color leaves the icon tints as they were. Otherwise every selectable
                    // icon takes the new color.
                    if (value is not null)
                    {
                        foreach (var item in this.SelectableIcons)
                            item.Color = value.Color;
                    }

                    _selectOkCommand.InvalidateCanExecute();
                }
            }
        }

        /// <summary>
        /// Gets the template.
        /// </summary>
        public ProjectTemplate Template { get; private set; }

        public string Name
        {
            get => _name;
            set
            {
                if (SetProperty(ref _name, value))
                    _selectOkCommand.InvalidateCanExecute();
            }
        }

        public string Description { get => _description; set => SetProperty(ref _description, value); }

        public string HeaderText { get => _headerText; set => SetProperty(ref _headerText, value); }

        public ObservableCollection<ProjectHierarchyItem> WorkflowItems { get => _workflowItems; set => SetProperty(ref _workflowItems, value); }

        public AsyncRelayCommand AddWorkflowItemCommand => _addWorkflowItemCommand ?? (_addWorkflowItemCommand = new AsyncRelayCommand(AddWorkflowItem));

        public AsyncRelayCommand CloseCommand => _closeCommand ?? (_closeCommand = new AsyncRelayCommand(Close));

        public AsyncRelayCommand SelectOkCommand => _selectOkCommand ?? (_selectOkCommand = new AsyncRelayCommand(SelectOk, CanSelectOk));

        public AsyncRelayCommand ShowIconPickerCommand => _showIconPickerCommand ?? (_showIconPickerCommand = new AsyncRelayCommand(ShowIconPicker));

        /// <summary>
        /// If advanced features should be enabled. Until set, falls back to <see cref="TemplateDesignerViewModel.AllowAdvancedFormFeatures"/>.
        /// </summary>
        public bool ShowAdvancedFeatures
        {
            get => _showAdvancedFeatures ?? TemplateDesignerViewModel.AllowAdvancedFormFeatures;
            set => SetProperty(ref _showAdvancedFeatures, value);
        }

        public bool IsNameEditable
        {
            get
            {
                // The name is locked while template data storage is active.
                if (TemplateManager.IsDataStorageActive) return false;

                return true;
            }
        }

        #endregion Screen Data Properties

        #region Screen Behavior

        private async Task ShowIconPicker()
        {
            // The picker gets the current selection and this same list, whose items call
            // OnIconSelected, so a pick made there updates SelectedIcon here.
            var iconPickerMessage = new IconPickerMessage(SelectedIcon, SelectableIcons);
            await iconPickerMessage.Show();
        }

        private Task Close()
        {
            // Setting Cancelled lets the message's owner tell this exit from SelectOk, which
            // leaves the flag false.
            Message.Cancelled = true;
            return Message.Hide();
        }

        private bool CanSelectOk()
        {
            // Only a null or empty name counts as missing, so a whitespace-only name still enables
            // OK.
            if (string.IsNullOrEmpty(Name))
                return false;

            return true;
        }

        /// <summary>
        /// Writes the entered details into the template the message carries (the workflow steps
        /// replace its project hierarchy) and into the loaded template's stored info, and closes
        /// the screen.
        /// </summary>
        private async Task SelectOk()
        {
            // TemplateInfo is rebuilt with a with-expression. When no icon or color is selected,
            // the existing Icon and Color carry over.
            Template.TemplateInfo = Template.TemplateInfo with
            {
                Name = Name,
                Description = Description,
                Icon = SelectedIcon is null ? Template.TemplateInfo.Icon : (int)SelectedIcon.Icon,
                Color = SelectedColor?.Color ?? Template.TemplateInfo.Color,
            };

            // Entries that are not ProjectHierarchy are kept, and every ProjectHierarchy entry is
            // replaced. The Select index becomes the level, so workflow items A, B and C produce
            // levels 0, 1 and 2. A null TemplateData or WorkflowItems is treated as empty.
            Template.TemplateData = (Template.TemplateData ?? new List<TemplateData>())
                .Where(t => t.DataType != TemplateDataType.ProjectHierarchy)
                .Concat((WorkflowItems ?? new ObservableCollection<ProjectHierarchyItem>()).Select((item, level) => TemplateData.CreateProjectHierarchyLevel(item.Key, level)))
                .ToList();

            // The rebuilt info is stored before the hierarchy is compared.
            await TemplateManager.UpdateTemplateInfo(Template.TemplateInfo);

            // The designer's Save exports the hierarchy from the storage, as the info above: a changed workflow is stored there.
            var stored = await TemplateManager.GetTemplateData(new Galsanex.Storage.Model.Query.TemplateDataQuery { Type = TemplateDataType.ProjectHierarchy });
            // Stored levels are sorted by Index, and their record type ids are compared in order
            // with the workflow keys. For example, stored [X, Y] against workflow [X] differs, so
            // both stored rows are deleted and the single new level is inserted. An unchanged
            // sequence leaves storage untouched.
            if (!stored.OrderBy(l => l.Index).Select(l => l.RecordTypeId).SequenceEqual(WorkflowItems?.Select(i => i.Key.Id) ?? []))
            {
                foreach (var level in stored)
                    await TemplateManager.Delete(level);
                foreach (var level in Template.TemplateData.Where(t => t.DataType == TemplateDataType.ProjectHierarchy))
                    await TemplateManager.Insert(level);
            }

            await Message.Hide();
        }

        #endregion Screen Behavior

        #region Commands

        private async Task AddWorkflowItem()
        {
            IReadOnlyCollection<RecordType> relatedRecordTypes;

            // If there is at least one step, the candidates are the record types related to the
            // last step. With no steps, or a null collection, they are the template's top-level
            // forms: those with no group parent that are not subsections.
            if (WorkflowItems?.Count > 0)
                relatedRecordTypes = await TemplateManager.GetRelatedRecordTypes(WorkflowItems.Last().Key);

            else
                relatedRecordTypes = Template.Forms.Where(f => f.GroupParentId is null && !f.IsSubsection).ToArray();

            // With no candidates, the user is told and no selector opens.
            if (relatedRecordTypes.Count == 0)
            {
                await UserNotification.ShowNormal(StringResources.EditTemplateDetails_NoWorkflowRecordTypesFoundMessage, StringResources.EditTemplateDetails_NoWorkflowRecordTypesFoundTitle);
                return;
            }

            var msg = new RecordTypeSelectorMessage(relatedRecordTypes, false)
            {
                AllowTemplateEditing = false,
                AllowGenericFormSelection = true
            };

            // Subscribed before Show, so the choice is read when the selector hides. A hide with
            // no selection adds nothing.
            msg.Hidden += (_, _) =>
            {
                if (msg.Selected is null) return;

                // WorkflowItems is changed only through InvokeOnUI, as it is in OnAppeared.
                this.App.InvokeOnUI(() =>
                {
                    WorkflowItems.Add(new ProjectHierarchyItem(WorkflowItems, msg.Selected, App));
                });
            };

            await msg.Show().ConfigureAwait(false);
        }

        #endregion Commands

        #region Advanced Mode

        /// <summary>
        /// Used when the template's icon is not in the standard list. A null icon returns null;
        /// otherwise the new item is placed first.
        /// </summary>
        private MenuItem AddCustomIcon(AppIcon? icon)
        {
            if (!icon.HasValue)
                return null;

            var menuItem = new MenuItem(OnIconSelected, icon.Value.ToString(), icon.Value);
            SelectableIcons.Insert(0, menuItem);
            // Reassigning a copy gives SetProperty a new reference, so change notification is
            // raised for the in-place insert.
            SelectableIcons = new List<MenuItem>(SelectableIcons);
            return menuItem;
        }

        private MenuItem AddCustomColor(string color)
        {
            // Follows the same pattern as AddCustomIcon, for a color string that is not in the
            // standard list.
            var menuItem = new MenuItem(OnColorSelected, color, color, default(AppIcon));
            SelectableColors.Insert(0, menuItem);
            SelectableColors = new List<MenuItem>(SelectableColors);
            return menuItem;
        }

        #endregion Advanced Mode

        #region Events

        private void OnIconSelected(MenuItem selectedIcon)
        {
            SelectedIcon = selectedIcon;
        }

        private void OnColorSelected(MenuItem selectedColor)
        {
            SelectedColor = selectedColor;
        }

        #endregion Events

        #region EditTemplateDetailsMessage events

        public override async Task OnAppeared(EditTemplateDetailsMessage message)
        {
            await base.OnAppeared(message).ConfigureAwait(false);

            // Reset on every appearance so that an earlier Close does not leave the flag set.
            Message.Cancelled = false;

            Template = message.Template;
            // A screen opened through its route carries no template, so there is nothing to edit.
            if (Template is null) { await Close(); return; }
            Name = Template.TemplateInfo.Name;
            Description = Template.TemplateInfo.Description;

            // An Icon of 0 counts as no icon and keeps the current selection. A nonzero value that
            // is not in the list is added as a custom entry and selected.
            if (Template.TemplateInfo.Icon != 0)
            {
                SelectedIcon = SelectableIcons.FirstOrDefault(f => (int)f.Icon == Template.TemplateInfo.Icon) ??
                    AddCustomIcon((AppIcon)Template.TemplateInfo.Icon);
            }

            // Colors match by exact string. A blank color keeps the random color chosen in the
            // constructor.
            if (!string.IsNullOrWhiteSpace(Template.TemplateInfo.Color))
            {
                SelectedColor = SelectableColors.FirstOrDefault(f => f.Color == Template.TemplateInfo.Color) ??
                    AddCustomColor(Template.TemplateInfo.Color);
            }

            // In edit mode the header is formatted with the template name; a new template gets the
            // fixed header.
            if (Message.IsEdit)
                HeaderText = string.Format(StringResources.EditTemplateDetails_EditTemplateHeader, Name);
            else
                HeaderText = StringResources.EditTemplateDetails_NewTemplate;

            // A fresh collection on each appearance, so steps from an earlier showing are dropped
            // before the hierarchy is rebuilt.
            WorkflowItems = new ObservableCollection<ProjectHierarchyItem>();

            if (Template.ProjectHierarchy is not null)
            {
                foreach (var hierarchyItemKey in Template.ProjectHierarchy)
                {
                    //Find Preferred Workflow Item

                    RecordType firstRecordType = await TemplateManager.LookupAsync<RecordType>(hierarchyItemKey).ConfigureAwait(false);

                    // Falls back to the reserved record types when the regular lookup finds
                    // nothing.
                    if (firstRecordType is null)
                        firstRecordType = await TemplateManager.LookupReservedAsync<RecordType>(hierarchyItemKey).ConfigureAwait(false);

                    if (firstRecordType is null)
                    {
                        Logger.LogError($"Failed to find start screen workflow item with ID: {hierarchyItemKey}");
                        // break ends the whole loop, so keys after a missing one are not loaded
                        // and the workflow keeps only the steps before it.
                        break;
                    }

                    // The lookups resume with ConfigureAwait(false), so each add is posted through
                    // InvokeOnUI.
                    this.App.InvokeOnUI(() =>
                    {
                        WorkflowItems.Add(new ProjectHierarchyItem(WorkflowItems, firstRecordType, App));
                    });
                }
            }
        }

        #endregion EditTemplateDetailsMessage events
    }
}
