/*
 * Lets the user add a subsection to the record type carried by the screen's message, in one of
 * three ways: create a new subsection record type in a wizard, copy an existing top-level record
 * type, or link a table of a related record type. The choice is stored in SelectedType, either
 * through the three radio-style booleans or through SelectTypeCommand, and SelectType then opens
 * the matching selector or wizard message. When that message is hidden with a result, its handler
 * calls AddSubsectionTrait or AddRelatedTableTrait. Those methods save a Link trait, put it on the
 * message as NewSubsectionField, hide the message and track an analytics event. Message must be
 * set before any command runs, because most paths dereference it and RecordType with the
 * null-forgiving operator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Humanizer;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;
using Galsanex.ViewModel.RecordTypeDesign;

namespace Galsanex.ViewModel
{
    public partial class NewSubsectionTabViewModel : ScreenViewModel<NewSubsectionTabMessage>
    {
        public NewSubsectionTabViewModel(ITemplateStorage storage, ILogger logger, IAnalytics analytics) : base(logger)
        {
            Storage = storage;
            Analytics = analytics;
        }

        public ITemplateStorage Storage { get; }

        public IAnalytics Analytics { get; }

        /// <summary>
        /// Null until a message is attached, and the methods below rely on it being set.
        /// </summary>
        public RecordType? RecordType => Message?.RecordTypeToAddSubsectionTo;

        public bool IsNewSelected
        {
            get => SelectedType == SubsectionType.NewSubsectionTab;
            // Only a true value changes the selection, so a radio button being unchecked never
            // clears SelectedType; the three booleans are always derived from SelectedType.
            set { if(value) SelectedType = SubsectionType.NewSubsectionTab; }
        }

        public bool IsExistingSelected
        {
            get => SelectedType == SubsectionType.Existing;
            set { if (value) SelectedType = SubsectionType.Existing; }
        }

        public bool IsTableSelected
        {
            get => SelectedType == SubsectionType.LinkedTable;
            set { if (value) SelectedType = SubsectionType.LinkedTable; }
        }

        /// <summary>
        /// Nullable backing field, so before any selection the getter reports the enum's zero
        /// value.
        /// </summary>
        private SubsectionType? _selectedType;
        public SubsectionType SelectedType
        {
            get => _selectedType ?? default;
            set
            {
                // SetProperty returns true only when the value actually changed, and only then are
                // the three derived booleans re-announced so bound radio buttons refresh together.
                if (SetProperty(ref _selectedType, value))
                {
                    OnPropertyChanged(nameof(IsNewSelected));
                    OnPropertyChanged(nameof(IsExistingSelected));
                    OnPropertyChanged(nameof(IsTableSelected));
                }
            }
        }

        private AsyncRelayCommand? _cancelCommand;
        public AsyncRelayCommand CancelCommand => _cancelCommand ??= new AsyncRelayCommand(Cancel);

        private AsyncRelayCommand<SubsectionType?>? _selectTypeCommand;
        public AsyncRelayCommand<SubsectionType?> SelectTypeCommand => _selectTypeCommand ??= new AsyncRelayCommand<SubsectionType?>(SelectType);
        /// <summary>
        /// A null argument keeps the current SelectedType and still goes on to open the step for
        /// it.
        /// </summary>
        private Task SelectType(SubsectionType? arg)
        {
            if(arg != null)
            {
                SelectedType = arg.Value;
            }
            return SelectType();
        }

        private Task Cancel() => Message.Hide();

        protected Task SelectType()
        {
            // Records the choice on the message before the next step opens, so it is available
            // once the message is hidden.
            if(Message != null) Message.SelectedSubsectionType = SelectedType;

            // Any value outside the three handled cases throws ArgumentOutOfRangeException.
            return SelectedType switch
            {
                SubsectionType.NewSubsectionTab => ShowCreateNewSubsection(),
                SubsectionType.Existing => SelectExistingSubsectionRecordType(),
                SubsectionType.LinkedTable => SelectRelatedRecordTypeForTable(),
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        private async Task SelectRelatedRecordTypeForTable()
        {
            // If no candidate record types exist, the selector is skipped and the creation wizard
            // opens directly.
            var relevantRecordTypes = await GetDistinctLeafRecordTypes(RecordType!, Storage);

            var formTypesList = relevantRecordTypes.ToList();
            if (formTypesList.Count == 0)
            {
                await ShowCreateNewRelatedRecordType().ConfigureAwait(false);
                return;
            }

            // A synthetic entry with the id "__RelatedTable" stands for "create a new related
            // table". It is put first in the list and is later recognized by comparing the
            // selection against this instance with ==.
            var relatedTableOption = new RecordType(StringResources.Relationship_NewRelatedTableOption, 15, "#37474F", "__RelatedTable")
            {
                Description = StringResources.Relationship_NewRelatedTable
            };
            formTypesList.Insert(0, relatedTableOption);

            var formTypeMsg = new RecordTypeSelectorMessage(formTypesList, true)
            {
                IncludeSubsectionForms = true, Header = StringResources.RelatedTableType
            };
            // Runs when the selector closes. A null Selected means nothing was picked, and then
            // nothing is saved; the chosen work is run through args.HandleAsync.
            formTypeMsg.Hidden += async (_, args) =>
            {
                var recordType = formTypeMsg.Selected;
                if (recordType != null)
                {
                    if (recordType == relatedTableOption)
                    {
                        await args.HandleAsync(() => ShowCreateNewRelatedRecordType().AsTask()).ConfigureAwait(false);
                    }
                    else
                    {
                        await args.HandleAsync(async () =>
                        {
                            await AddRelatedTableTrait(recordType);
                        }).ConfigureAwait(false);
                    }
                }
            };

            await formTypeMsg.Show().ConfigureAwait(false);
        }

        private async ValueTask ShowCreateNewRelatedRecordType()
        {
            var recordTypes = await Storage.GetRecordTypes().ConfigureAwait(false);

            // The wizard receives every stored record type and runs in Subsection mode; its result
            // is handled in OnRelatedTableSubsectionFormCreated.
            var createMsg = RecordTypeCreationWizardMessage.New(StringResources.Relationship_NewRelatedTableType, recordTypes.ToArray(), RecordTypeCreationWizardMessage.RecordTypeWizardMode.Subsection);
            createMsg.Hidden += OnRelatedTableSubsectionFormCreated;
            await createMsg.Show().ConfigureAwait(false);
        }

        /// <summary>
        /// Event handlers must be async void. The message is flagged as holding a new record type
        /// only when the wizard produced a result, and the flag is set before the trait is added.
        /// </summary>
        private async void OnRelatedTableSubsectionFormCreated(object? sender, AsyncEventArgs e)
        {
            var msg = (RecordTypeCreationWizardMessage)sender!;
            if (msg.ResultRecordType != null)
            {
                Message!.IsSubsectionANewRecordType = true;
                await e.HandleAsync(async () =>
                {
                    await AddRelatedTableTrait(msg.ResultRecordType);
                });
            }
        }

        /// <summary>
        /// Loads the entire subsection tree under the <paramref name="originRecordType"/> to ensure all RecordTypes are
        /// possible related-table candidates.
        /// </summary>
        /// <param name="originRecordType">The RecordType to start loading subsection tables on.</param>
        /// <param name="storage">The storage instance to load RecordTypes from</param>
        public static async Task<IEnumerable<RecordType>> GetDistinctLeafRecordTypes(RecordType originRecordType, ITemplateStorage storage)
        {
            // For each related record type, one with no child record types is taken as a candidate
            // itself. One with children contributes only those of its children that qualify, and
            // never itself.
            var relatedRecordTypes = await storage.GetRelatedRecordTypes(originRecordType);
            var allRelatedRecordTypes = new List<RecordType>();
            foreach (var form in relatedRecordTypes)
            {
                var childRecordTypes = await storage.GetChildRecordTypes(form, true);
                if (childRecordTypes.Count == 0)
                {
                    allRelatedRecordTypes.Add(form);
                    continue;
                }

                var leafRecordTypes = new List<RecordType>();
                foreach (var item in childRecordTypes)
                {
                    // base subsection can always use child subsections
                    if (originRecordType == form)
                    {
                        leafRecordTypes.Add(item);
                        continue;
                    }

                    // irrelevant of depth, if form is represented there as a leaf
                    // i.e. if it is not some other element's parent
                    var isLeaf = childRecordTypes.All(c => c.GroupParentId != item.Id);
                    if (isLeaf)
                    {
                        // now that we know it is a leaf, we need to check to see if
                        // the base subsection (e.g. originRecordType) can add new relationship referencing the leaf (e.g. item)
                        var hasMatchingRelationshipField = false;
                        // A leaf qualifies if at least one of its traits has a non-null
                        // RelatedRecordTypeId that storage.IsDescendent reports as a descendent of
                        // the origin. The loop does not stop early, so every trait is checked.
                        var traits = await storage.GetRecordTypeTraits(item);
                        foreach (var trait in traits)
                        {
                            var relatedRecordTypeId = trait.RelatedRecordTypeId;

                            var relatedRecordTypeValid = relatedRecordTypeId != null;
                            if (relatedRecordTypeValid)
                            {
                                relatedRecordTypeValid = await storage.IsDescendent(originRecordType, relatedRecordTypeId!);
                            }

                            if (relatedRecordTypeValid)
                            {
                                // At least one field of 'item' has a relationship against the base table
                                hasMatchingRelationshipField = true;
                            }
                        }

                        if (hasMatchingRelationshipField)
                        {
                            leafRecordTypes.Add(item);
                        }
                    }
                }

                allRelatedRecordTypes.AddRange(leafRecordTypes);
            }

            // Removes duplicates that appear when the same record type is reached through more
            // than one related form; it uses RecordType's equality.
            return allRelatedRecordTypes.Distinct();
        }

        private async Task SelectExistingSubsectionRecordType()
        {
            var formTypes = await Storage.GetRecordTypes();
            // Only top-level record types, those with no GroupParentId, are offered for copying.
            var formTypeMsg = new RecordTypeSelectorMessage(formTypes.Where(f => f.GroupParentId == null).ToList(), true)
            {
                IncludeSubsectionForms = true,
                Header = StringResources.CopyExisting
            };
            formTypeMsg.Hidden += async (_, args) =>
            {
                if (formTypeMsg.Selected != null)
                {
                    await args.HandleAsync(async () =>
                    {
                        await AddSubsectionBasedOnExistingRecordType(formTypeMsg.Selected);
                    }).ConfigureAwait(false);
                }
            };
            await formTypeMsg.Show().ConfigureAwait(false);
        }

        private async Task AddSubsectionBasedOnExistingRecordType(RecordType existing)
        {
            // The copy is detached from any group parent and described as the parent's name plus
            // the source's name; copying "Inspection" into "Site" gives "Site Inspection".
            var recordTypeCopy = await Galsanex.Storage.Model.RecordTypeExtensions.CopySubsectionForm(existing, Storage, Logger, Analytics, false,
                f => f with { GroupParentId = null, Description = RecordType!.Name + " " + f.Name }).ConfigureAwait(false);

            Logger.LogDebug("Creating subsection based on existing type");
            await AddSubsectionTrait(recordTypeCopy).ConfigureAwait(false);
        }

        private async Task ShowCreateNewSubsection()
        {
            var formTypes = await Storage.GetRecordTypes();

            // Unlike tables, subsections can have child subsections
            var subsectionTypes = formTypes.Where(t => t.IsSubsection || t.GroupParentId == null);
            var createMsg = RecordTypeCreationWizardMessage.New(StringResources.Wizard_NewTab, subsectionTypes.ToArray(), RecordTypeCreationWizardMessage.RecordTypeWizardMode.Subsection);
            createMsg.Hidden += async (_, e) =>
            {
                if (createMsg.ResultRecordType == null) return;

                Message!.IsSubsectionANewRecordType = true;

                await e.HandleAsync(async () =>
                {
                    var subsectionRecordType = createMsg.ResultRecordType;
                    // If the wizard's result is not already parented under this record type, a
                    // copy with SubSectionParent set is saved before the trait is added.
                    if (subsectionRecordType.SubsectionParentId != RecordType!.Id)
                    {
                        subsectionRecordType = subsectionRecordType with { SubSectionParent = RecordType };
                        await Storage.Update(subsectionRecordType);
                    }

                    await AddSubsectionTrait(subsectionRecordType);
                }).ConfigureAwait(false);
            };
            await createMsg.Show();

            // After Show returns, the wizard's color and icon are preselected to match the parent
            // record type when an equal option exists; if there is no match, the wizard's defaults
            // are left in place.
            if (createMsg.ViewModel?.StyleViewModel != null)
            {
                var styleViewModel = createMsg.ViewModel.StyleViewModel;

                var color = styleViewModel.SelectableColors.FirstOrDefault(f => f.Color == RecordType!.Color);
                if (color != null)
                {
                    styleViewModel.SelectedColor = color;
                }

                var icon = styleViewModel.SelectableIcons.FirstOrDefault(f => f.Icon == RecordType!.GetIcon());
                if (icon != null)
                {
                    styleViewModel.SelectedIcon = icon;
                }
            }
        }

        private async Task AddSubsectionTrait(RecordType subsectionRecordType)
        {
            Logger.LogInformation($"Saving new subsection to '{RecordType!.Name}' called '{subsectionRecordType.Name}'");
            // The trait uses ValueType 2 here, whereas related-table traits use 3. It links to the
            // subsection record type by id.
            var trait = new Trait(subsectionRecordType.Name, DataType.Link, null, null, null)
            {
                Description = subsectionRecordType.Description,
                RelatedRecordTypeId = subsectionRecordType.Id,
                ValueType = 2
            };
            // Creates the trait on the parent record type and hands it back to the caller through
            // the message's NewSubsectionField.
            var newSubsectionTrait = await subsectionRecordType.CreateSubsectionFormTrait(trait, RecordType, Storage, Logger, true).ConfigureAwait(false);
            Message!.NewSubsectionField = newSubsectionTrait;

            // add to child forms as well
            var childForms = await Storage.GetChildRecordTypes(RecordType, true).ConfigureAwait(false);
            if (childForms.Count > 0)
            {
                Logger.LogDebug("Creating subsection on all child record types");
                foreach (var childForm in childForms)
                {
                    var subsectionCopy = await Galsanex.Storage.Model.RecordTypeExtensions.CopySubsectionForm(subsectionRecordType, Storage, Logger, Analytics, true, f => f with { Description = childForm.Name + " " + subsectionRecordType.Name }).ConfigureAwait(false);
                    await subsectionCopy.CreateSubsectionFormTrait(trait, childForm, Storage, Logger, false).ConfigureAwait(false);
                }
            }

            // The message is hidden only after every save, so whoever handles Hidden already sees
            // NewSubsectionField.
            await Message.Hide();

            Analytics.TrackEvent("Add subsection tab");
        }

        private async Task AddRelatedTableTrait(RecordType relatedRecordType)
        {
            Logger.LogInformation($"Adding new subsection table to '{RecordType!.Name}' called '{relatedRecordType.Name}'");
            // The field is persisted through this setup view model's Save rather than
            // CreateSubsectionFormTrait.
            var setup = new NewTraitSetupViewModel(DataType.Link, relatedRecordType.Name, 3, false);
            // The field name is the related type's name pluralized by Humanizer, so "Inspection"
            // becomes "Inspections".
            var subsectionFieldTrait = new Trait(relatedRecordType.Name.Pluralize(), DataType.Link, null, null, null)
            {
                Description = relatedRecordType.Description,
                RelatedRecordTypeId = relatedRecordType.Id,
                ValueType = 3
            };

            // A related type that is not marked as a subsection is still accepted; the mismatch is
            // only logged.
            if (!relatedRecordType.IsSubsection)
            {
                Logger.LogWarning($"{relatedRecordType.Name} is being used as a subsection recordType for {RecordType.Name}, but is not designated as a subsection type");
            }

            // The field points to the related type only when that type's SubsectionParentId equals
            // this record type's id; otherwise the field's RelatedRecordTypeId is null, even
            // though the inner trait carries the id.
            var subsectionField = new RecordTypeTrait(RecordType, subsectionFieldTrait, null, null)
            {
                RelatedRecordTypeId = relatedRecordType.SubsectionParentId == RecordType.Id ? relatedRecordType.Id : null
            };
            await setup.Save(subsectionField, Storage, true);
            Logger.LogDebug("Created new related table sub-section trait");

            // Set before Hide so the result is on the message when it closes.
            Message!.NewSubsectionField = subsectionField;
            await Message.Hide();

            Analytics.TrackEvent("Add Related Table");
        }
    }
}
