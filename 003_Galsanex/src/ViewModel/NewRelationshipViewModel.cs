/*
 * Runs the screen that adds a relationship from a left record type, read from the
 * NewRelationshipMessage, to a right record type the user picks. The cardinality lives in one
 * nullable field. The Is* flags, the menu items and the toggle command all write it through
 * SelectedRelationshipType, whose setter raises change notices for every text, icon and segment
 * list derived from it. Choosing the right side opens a record type selector, and its Hidden
 * handler stores the pick on both this view model and the message. SelectOk then does one of two
 * things: for the placeholder entry it opens the creation wizard and finishes in
 * FinishCreatingRelationshipForNewRecordType, and otherwise it inserts the link traits directly
 * through CreateRelationship. In both paths it writes the results to the message and hides it.
 */
using System.Collections.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Humanizer;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Mutable;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;
using Galsanex.ViewModel.RecordTypeDesign;

namespace Galsanex.ViewModel;

public partial class NewRelationshipViewModel : ScreenViewModel<NewRelationshipMessage>
{
    /// <summary>
    /// Used to record one event when the selector is opened and one each time a relationship is
    /// created.
    /// </summary>
    private readonly IAnalytics _analytics;

    /// <summary>
    /// The command fields are filled on first read by the matching properties and then reused, so
    /// every binding gets the same command instance.
    /// </summary>
    private AsyncRelayCommand? _cancelCommand;
    private bool _isBidirectional;
    private RecordType? _newRecordTypeRecordType;
    private RecordType? _rightRecordType;
    private MenuItem<RelationshipType>? _selectedRelationshipTypeItem;
    /// <summary>
    /// This is null only until the constructor selects the first menu item. While it is null, the
    /// getter returns the enum's default value.
    /// </summary>
    private RelationshipType? _selectedType;
    private AsyncRelayCommand? _selectOkCommand;
    private AsyncRelayCommand? _selectRecordTypeCommand;
    private AsyncRelayCommand? _toggleRelationshipTypeCommand;

    public NewRelationshipViewModel(ITemplateStorage storage, ILogger logger, IAnalytics analytics) : base(logger)
    {
        _analytics = analytics;
        Storage = storage;

        // Builds one menu item per enum value, in the order Enum.GetValues returns them. Each item
        // calls OnRelationshipTypeSelected when chosen. ToDisplayText and ToIcon throw for values
        // they do not map, so a new enum member with no case in both makes this constructor throw.
        RelationshipTypes = Enum.GetValues(typeof(RelationshipType))
            .OfType<RelationshipType>()
            .Select(t => new MenuItem<RelationshipType>(OnRelationshipTypeSelected, t, ToDisplayText(t), ToIcon(t)))
            .ToList();

        // Assigning the item runs its setter, which sets SelectedRelationshipType. The cardinality
        // is therefore set, and its notices raised, before the screen is shown.
        SelectedRelationshipTypeItem = RelationshipTypes.First();
    }

    public ITemplateStorage Storage { get; }
    public bool IsBidirectional
    {
        get => _isBidirectional;
        set
        {
            // RelationshipTypeFriendlyName reads IsBidirectional in the OneToMany case, so it must
            // be refreshed whenever the flag changes.
            if (SetProperty(ref _isBidirectional, value))
            {
                OnPropertyChanged(nameof(RelationshipTypeFriendlyName));
            }
        }
    }

    public bool IsBidirectionalRelationshipSupported
    {
        get
        {
            // OneToMany is the only cardinality for which the bidirectional option is offered.
            // Every other value, including an unmapped one, gives false.
            return SelectedRelationshipType switch
            {
                RelationshipType.ManyToOne => false,
                RelationshipType.OneToMany => true,
                RelationshipType.ManyToMany => false,
                RelationshipType.OneToOne => false,
                _ => false
            };
        }
    }
    /// <summary>
    /// This works like a radio button. Setting false does nothing, and the flag is cleared only
    /// when another flag sets a different cardinality and the notices below refresh this one.
    /// </summary>
    public bool IsManyToOne
    {
        get => SelectedRelationshipType == RelationshipType.ManyToOne;
        set
        {
            if(value)
                SelectedRelationshipType = RelationshipType.ManyToOne;
        }
    }

    public bool IsOneToMany
    {
        get => SelectedRelationshipType == RelationshipType.OneToMany;
        set
        {
            if(value)
                SelectedRelationshipType = RelationshipType.OneToMany;
        }
    }

    public bool IsOneToOne
    {
        get => SelectedRelationshipType == RelationshipType.OneToOne;
        set
        {
            if(value)
                SelectedRelationshipType = RelationshipType.OneToOne;
        }
    }

    public bool IsManyToMany
    {
        get => SelectedRelationshipType == RelationshipType.ManyToMany;
        set
        {
            if(value)
                SelectedRelationshipType = RelationshipType.ManyToMany;
        }
    }

    public RelationshipType SelectedRelationshipType
    {
        get => _selectedType.GetValueOrDefault();
        set
        {
            // SetProperty returns false for an equal value, so re-selecting the current
            // cardinality raises no notices and does not touch the menu selection.
            if (SetProperty(ref _selectedType, value))
            {
                OnPropertyChanged(nameof(IsManyToOne));
                OnPropertyChanged(nameof(IsOneToMany));
                OnPropertyChanged(nameof(IsOneToOne));
                OnPropertyChanged(nameof(IsManyToMany));
                OnPropertyChanged(nameof(RelationshipTypeSimpleDescription));
                OnPropertyChanged(nameof(RelationshipTypeSmartDescription));
                OnPropertyChanged(nameof(SmartDescriptionElements));
                OnPropertyChanged(nameof(RelationshipTypeFriendlyName));
                OnPropertyChanged(nameof(IsBidirectionalRelationshipSupported));
                OnPropertyChanged(nameof(BiDirectionalDescription));

                // This keeps the menu selection in step. The item setter then sets this property
                // to the same value, SetProperty returns false, and the round trip stops after one
                // pass. If no item matches, FirstOrDefault gives null and the item setter stores
                // null without changing the cardinality.
                SelectedRelationshipTypeItem = RelationshipTypes.FirstOrDefault(t => t.Key == value);
            }
        }
    }

    public string RelationshipTypeSimpleDescription => ToDisplayText(SelectedRelationshipType);

    public string RelationshipTypeSmartDescription
    {
        get
        {
            // An unselected right side reads as the Relationship_UnselectedRecordType text rather
            // than null.
            var rightSelectedRecordTypeName = GetRecordTypeName(RightRecordType);

            switch (SelectedRelationshipType)
            {
                case RelationshipType.ManyToOne:
                    // Humanizer inflects the English names. For example, left "Invoice" and right
                    // "Customer" give "Many Invoices can relate to an individual Customer record".
                    return $"Many {LeftRecordType.Name.Pluralize()} can relate to an individual {rightSelectedRecordTypeName} record";
                case RelationshipType.OneToMany:
                    return $"A {LeftRecordType.Name.Singularize()} record can relate to many {rightSelectedRecordTypeName} but an individual {rightSelectedRecordTypeName} relates to 1 {LeftRecordType.Name.Singularize()}";
                case RelationshipType.ManyToMany:
                    return $"A {LeftRecordType.Name.Singularize()} can relate to many {rightSelectedRecordTypeName.Pluralize()} AND a {rightSelectedRecordTypeName.Singularize()} can relate to many {LeftRecordType.Name.Pluralize()}";
                case RelationshipType.OneToOne:
                    return $"A {LeftRecordType.Name.Singularize()} record can only have 1 {rightSelectedRecordTypeName.Singularize()} record AND a {rightSelectedRecordTypeName.Singularize()} will only have 1 {LeftRecordType.Name.Singularize()}";
                default:
                    // Any enum value without a case above throws here, and so does each default
                    // branch below.
                    throw new ArgumentOutOfRangeException();
            }
        }
    }

    /// <summary>
    /// Splits the cardinality sentence into segments. Record type names carry their type's colour
    /// and icon, while connector words come from string resources with the empty noAction argument.
    /// ManyToMany returns seven segments and the other cardinalities return eight.
    /// </summary>
    public IEnumerable<IMenuItem> SmartDescriptionElements
    {
        get
        {
            var leftSelectedRecordTypeName = GetRecordTypeName(LeftRecordType!);
            var rightSelectedRecordTypeName = GetRecordTypeName(RightRecordType);
            // Connector segments pass this empty string in the position where name segments pass a
            // colour.
            var noAction = string.Empty;

            switch (SelectedRelationshipType)
            {
                case RelationshipType.ManyToOne:
                    // Name order for this case: left plural, right singular, left singular, right
                    // singular.
                    return new IMenuItem[]
                    {
                        new MenuItem(null, StringResources.Relationship_SmartMany, noAction),
                        new MenuItem(null, leftSelectedRecordTypeName.Pluralize(), LeftRecordType?.Color, LeftRecordTypeIcon),
                        new MenuItem(null, StringResources.Relationship_SmartCanRelateToAnIndividual, noAction),
                        new MenuItem(null, rightSelectedRecordTypeName.Singularize(), RightRecordType?.Color, RightRecordTypeIcon),
                        new MenuItem(null, StringResources.Relationship_SmartButAnIndividual, noAction),
                        new MenuItem(null, leftSelectedRecordTypeName.Singularize(), LeftRecordType?.Color, LeftRecordTypeIcon),
                        new MenuItem(null, StringResources.Relationship_SmartOnlyRelatesTo1, noAction),
                        new MenuItem(null, rightSelectedRecordTypeName.Singularize(), RightRecordType?.Color, RightRecordTypeIcon)
                    };
                case RelationshipType.OneToMany:
                    // Name order for this case: left singular, right plural, right singular, left
                    // singular. The words mirror the ManyToOne sentence with the sides swapped.
                    return new IMenuItem[]
                    {
                        new MenuItem(null, StringResources.Relationship_SmartA, noAction),
                        new MenuItem(null, leftSelectedRecordTypeName.Singularize(), LeftRecordType?.Color, LeftRecordTypeIcon),
                        new MenuItem(null, StringResources.Relationship_SmartCanRelateToMany, noAction),
                        new MenuItem(null, rightSelectedRecordTypeName.Pluralize(), RightRecordType?.Color, RightRecordTypeIcon),
                        new MenuItem(null, StringResources.Relationship_SmartButAnIndividual, noAction),
                        new MenuItem(null, rightSelectedRecordTypeName.Singularize(), RightRecordType?.Color, RightRecordTypeIcon),
                        new MenuItem(null, StringResources.Relationship_SmartOnlyRelatesTo1, noAction),
                        new MenuItem(null, leftSelectedRecordTypeName.Singularize(), LeftRecordType?.Color, LeftRecordTypeIcon)
                    };
                case RelationshipType.ManyToMany:
                    // There is no leading article segment here, which is why this list has one
                    // element fewer than the others.
                    return new IMenuItem[]
                    {
                        new MenuItem(null, leftSelectedRecordTypeName.Singularize(), LeftRecordType?.Color, LeftRecordTypeIcon),
                        new MenuItem(null, StringResources.Relationship_SmartCanRelateToMany, noAction),
                        new MenuItem(null, rightSelectedRecordTypeName.Pluralize(), RightRecordType?.Color, RightRecordTypeIcon),
                        new MenuItem(null, StringResources.Relationship_SmartAndA, noAction),
                        new MenuItem(null, rightSelectedRecordTypeName.Singularize(), RightRecordType?.Color, RightRecordTypeIcon),
                        new MenuItem(null, StringResources.Relationship_SmartCanRelateToMany, noAction),
                        new MenuItem(null, leftSelectedRecordTypeName.Pluralize(), LeftRecordType?.Color, LeftRecordTypeIcon),
                    };
                case RelationshipType.OneToOne:
                    // Every name in this case is singular, and the same connector resource appears
                    // on both sides of the AndA segment.
                    return new IMenuItem[]
                    {
                        new MenuItem(null, StringResources.Relationship_SmartA, noAction),
                        new MenuItem(null, leftSelectedRecordTypeName.Singularize(), LeftRecordType?.Color, LeftRecordTypeIcon),
                        new MenuItem(null, StringResources.Relationship_SmartCanOnlyHave1, noAction),
                        new MenuItem(null, rightSelectedRecordTypeName.Singularize(), RightRecordType?.Color, RightRecordTypeIcon),
                        new MenuItem(null, StringResources.Relationship_SmartAndA, noAction),
                        new MenuItem(null, rightSelectedRecordTypeName.Singularize(), RightRecordType?.Color, RightRecordTypeIcon),
                        new MenuItem(null, StringResources.Relationship_SmartCanOnlyHave1, noAction),
                        new MenuItem(null, leftSelectedRecordTypeName.Singularize(), LeftRecordType?.Color, LeftRecordTypeIcon)
                    };
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }

    /// <summary>
    /// Short label for the relationship. It is also logged, and it is sent as the "Type" value of
    /// the analytics event.
    /// </summary>
    public string RelationshipTypeFriendlyName
    {
        get
        {
            var rightSelectedRecordTypeName = GetRecordTypeName(RightRecordType);
            switch (SelectedRelationshipType)
            {
                case RelationshipType.ManyToOne:
                    // A null left side concatenates as an empty string. Left "Order" and right
                    // "Customer" give "Order --> Customer".
                    return LeftRecordType?.Name + " --> " + rightSelectedRecordTypeName;
                case RelationshipType.OneToMany:
                    // A bidirectional one-to-many gets the related table label instead of the
                    // arrow text; otherwise the arrow points back from the right side to the left
                    // side.
                    return IsBidirectional
                        ? StringResources.Relationship_RelatedTable
                        : LeftRecordType?.Name + " <-- " + rightSelectedRecordTypeName;
                case RelationshipType.ManyToMany:
                    return StringResources.Relationship_RelationshipList;
                case RelationshipType.OneToOne:
                    return StringResources.Relationship_Subsection;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }

    /// <summary>
    /// Cancel hides the message without creating anything.
    /// </summary>
    public AsyncRelayCommand CancelCommand => _cancelCommand ??= new AsyncRelayCommand(Cancel);

    /// <summary>
    /// Either opens the selector or creates the relationship, depending on whether a right side is
    /// set.
    /// </summary>
    public AsyncRelayCommand SelectOkCommand => _selectOkCommand ??= new AsyncRelayCommand(SelectOk);

    /// <summary>
    /// Steps to the next cardinality in a fixed cycle.
    /// </summary>
    public AsyncRelayCommand ToggleRelationshipTypeCommand => _toggleRelationshipTypeCommand ??= new AsyncRelayCommand(ToggleRelationshipType);

    /// <summary>
    /// Opens the record type picker for the right side.
    /// </summary>
    public AsyncRelayCommand SelectRecordTypeCommand => _selectRecordTypeCommand ??= new AsyncRelayCommand(ShowRecordTypeSelector);

    /// <summary>
    /// The left side is not stored here. It is read through Message, so it is null until the base
    /// OnAppeared assigns the message.
    /// </summary>
    public RecordType? LeftRecordType => Message?.LeftSide;

    public RecordType? RightRecordType
    {
        get => _rightRecordType;
        set
        {
            // Every value derived from the right side is raised here, including OkIcon and
            // HelpText, which switch on whether it is set.
            if (SetProperty(ref _rightRecordType, value))
            {
                OnPropertyChanged(nameof(RelationshipTypeSmartDescription));
                OnPropertyChanged(nameof(RightRecordTypeIcon));
                OnPropertyChanged(nameof(RightRecordTypeColor));
                OnPropertyChanged(nameof(RightRecordTypeName));
                OnPropertyChanged(nameof(RelationshipTypeFriendlyName));
                OnPropertyChanged(nameof(SmartDescriptionElements));
                OnPropertyChanged(nameof(OkIcon));
                OnPropertyChanged(nameof(HelpText));
            }
        }
    }

    /// <summary>
    /// The question icon stands in while a side is unset.
    /// </summary>
    public AppIcon LeftRecordTypeIcon => LeftRecordType?.GetIcon() ?? AppIcon.Question;

    public AppIcon RightRecordTypeIcon => RightRecordType?.GetIcon() ?? AppIcon.Question;
    /// <summary>
    /// When no right side is chosen, a fixed grey hex colour is used.
    /// </summary>
    public string RightRecordTypeColor => RightRecordType?.Color ?? "#5f5f5f";
    public string RightRecordTypeName => RightRecordType?.Name ?? StringResources.Relationship_SelectARelatedType;
    public IList<MenuItem<RelationshipType>> RelationshipTypes { get; }

    public MenuItem<RelationshipType>? SelectedRelationshipTypeItem
    {
        get => _selectedRelationshipTypeItem;
        set
        {
            // A null item is stored, but it leaves the current cardinality unchanged.
            if (SetProperty(ref _selectedRelationshipTypeItem, value) && value != null)
            {
                SelectedRelationshipType = value.Key;
            }
        }
    }

    private AppIcon ToIcon(RelationshipType relationshipType)
    {
        // Gives each cardinality its icon for the menu items built in the constructor.
        return relationshipType switch
        {
            RelationshipType.ManyToOne => AppIcon.DatabaseOneToManyAltSolid,
            RelationshipType.OneToMany => AppIcon.DatabaseOneToManySolid,
            RelationshipType.ManyToMany => AppIcon.DatabaseManyToManySolid,
            RelationshipType.OneToOne => AppIcon.DatabaseArrowDownRightSolid,
            _ => throw new ArgumentOutOfRangeException(nameof(relationshipType), relationshipType, null)
        };
    }

    /// <summary>
    /// The menu callback goes through the item setter, so a menu choice follows the same sync path
    /// as a binding.
    /// </summary>
    private Task OnRelationshipTypeSelected(MenuItem<RelationshipType> arg)
    {
        SelectedRelationshipTypeItem = arg;
        return Task.CompletedTask;
    }

    private static string ToDisplayText(RelationshipType type)
    {
        return type switch
        {
            RelationshipType.ManyToOne => StringResources.Relationship_CardinalityManyToOne,
            RelationshipType.OneToMany => StringResources.Relationship_CardinalityOneToMany,
            RelationshipType.ManyToMany => StringResources.Relationship_CardinalityManyToMany,
            RelationshipType.OneToOne => StringResources.Relationship_CardinalityOneToOne,
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    private async Task ShowRecordTypeSelector()
    {
        // The selector lists the root record types, plus the cached placeholder appended last.
        var rootRecordTypes = await Storage.GetRootRecordTypes();
        var targetList = rootRecordTypes.ToList();
        targetList.Add(NewRecordTypeRecordType);

        // The header is formatted with the left record type's name.
        var rtMsg = new RecordTypeSelectorMessage(targetList, true)
        {
            AllowGenericFormSelection = true,
            AllowTemplateEditing = false,
            IncludeSubsectionForms = true,
            Header = string.Format(StringResources.Relationship_SelectRecordTypeToRelateFormat, LeftRecordType.Name)
        };
        // The handler is attached before Show, so the choice is captured when the selector hides.
        rtMsg.Hidden += OnRecordTypeSelected;
        await rtMsg.Show();
        // This event is recorded after the Show task completes.
        _analytics.TrackEvent("New relationship type");
    }

    /// <summary>
    /// Created once and reused, so the instance comparison in SelectOk sees the same instance that was
    /// added to the selector list.
    /// </summary>
    public RecordType? NewRecordTypeRecordType => _newRecordTypeRecordType ??=
        new(StringResources.NewRecordType, (int)AppIcon.PlusSolid, "#757575", string.Empty)
        {
            Description = StringResources.NewRelationship_NewRecordTypeDescription,
        };

    private void OnRecordTypeSelected(object sender, AsyncEventArgs e)
    {
        // Hidden is raised by the selector message itself, so the sender carries the selection.
        var msg = (RecordTypeSelectorMessage)sender;

        // Kept on the message too: the screen appears again when the selector closes, and its
        // OnAppeared takes the right side from the message.
        RightRecordType = Message!.RightSide = msg.Selected;
    }

    /// <summary>
    /// The cycle runs ManyToOne, OneToMany, ManyToMany, OneToOne, then back to ManyToOne. Each step
    /// goes through the setter, so the notices and menu sync happen as they would for a direct
    /// choice.
    /// </summary>
    private Task ToggleRelationshipType()
    {
        switch (SelectedRelationshipType)
        {
            case RelationshipType.ManyToOne:
                SelectedRelationshipType = RelationshipType.OneToMany;
                break;
            case RelationshipType.OneToMany:
                SelectedRelationshipType = RelationshipType.ManyToMany;
                break;
            case RelationshipType.ManyToMany:
                SelectedRelationshipType = RelationshipType.OneToOne;
                break;
            case RelationshipType.OneToOne:
                SelectedRelationshipType = RelationshipType.ManyToOne;
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Shows the arrow while the right side has no Id, which covers an unset side and the
    /// placeholder, built with an empty Id. Shows the chevron once an existing type is chosen.
    /// </summary>
    public AppIcon OkIcon => string.IsNullOrEmpty(RightRecordType?.Id)
        ? AppIcon.ArrowRightSolid
        : AppIcon.ChevronRightSolid;

    /// <summary>
    /// Text for the bidirectional or subsection option. Note that ManyToOne and ManyToMany name the
    /// right type, while OneToMany names the left.
    /// </summary>
    public string BiDirectionalDescription
    {
        get
        {
            var rightSelectedRecordTypeName = GetRecordTypeName(RightRecordType);

            switch (SelectedRelationshipType)
            {
                case RelationshipType.ManyToOne:
                    return string.Format(StringResources.Relationship_ShowRelatedTableTabFormat, rightSelectedRecordTypeName);
                case RelationshipType.OneToMany:
                    return string.Format(StringResources.Relationship_ShowRelatedTableTabFormat, LeftRecordType!.Name);
                case RelationshipType.ManyToMany:
                    return string.Format(StringResources.Relationship_ShowRelatedTableTabFormat, rightSelectedRecordTypeName);
                case RelationshipType.OneToOne:
                    // For OneToOne, a right side with no Id gets the Relationship_MakeReusable
                    // text instead of the subsection tab wording.
                    return string.IsNullOrEmpty(RightRecordType?.Id)
                        ? StringResources.Relationship_MakeReusable
                        : string.Format(StringResources.Relationship_ShowSubsectionTabFormat, LeftRecordType!.Name);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }

    /// <summary>
    /// Prompts for a selection until a right side exists, then asks the user to confirm.
    /// </summary>
    public string HelpText => RightRecordType == null
        ? StringResources.Relationship_SelectRecordTypeToRelate
        : StringResources.Relationship_ConfirmResult;

    private async Task SelectOk()
    {
        // OK without a right side opens the picker instead of creating anything.
        if (RightRecordType == null)
        {
            await ShowRecordTypeSelector();
        }
        else
        {
            // The right side is written to the message before branching, so the caller sees it in
            // both paths.
            Message!.RightSide = RightRecordType;

            // The "New record type" placeholder is matched by instance. It is built with an empty Id
            // argument, so an existing type with an empty Id must not be mistaken for it.
            if (ReferenceEquals(RightRecordType, NewRecordTypeRecordType))
            {
                RecordType? relatedRecordType = null;
                // Only OneToMany passes the left side to the wizard as a related record type. The
                // other cardinalities pass null.
                if(SelectedRelationshipType == RelationshipType.OneToMany)
                    relatedRecordType = LeftRecordType;

                var rootRecordTypes = await Storage.GetRootRecordTypes();
                var newRecordTypeMsg = RecordTypeCreationWizardMessage.New(null, relatedRecordType, rootRecordTypes.ToArray());
                // If the wizard closes without a result type, nothing is created and this screen
                // stays open. Otherwise the finishing work runs through the event args'
                // HandleAsync.
                newRecordTypeMsg.Hidden += async (o, asyncEventArgs) =>
                {
                    if (newRecordTypeMsg.ResultRecordType == null)
                        return;

                    await asyncEventArgs.HandleAsync(async () => await FinishCreatingRelationshipForNewRecordType(newRecordTypeMsg.ResultRecordType));
                };
                await newRecordTypeMsg.Show();
            }
            else
            {
                // For an existing right type, the cardinality is recorded on the message, the
                // traits are inserted under a progress message, and then this screen is hidden.
                Message.SelectedRelationshipType = SelectedRelationshipType;

                var msg = await ProgressMessage.ShowAsync();
                await CreateRelationship();
                await msg.Hide();
                await Message.Hide();
            }
        }
    }

    private async Task FinishCreatingRelationshipForNewRecordType(RecordType resultRecordType)
    {
        // From here on, the wizard's new type replaces the placeholder as the right side.
        RightRecordType = resultRecordType;

        // A OneToOne, or a bidirectional OneToMany, turns the new type into a subsection of the
        // left type.
        if (SelectedRelationshipType == RelationshipType.OneToOne || (SelectedRelationshipType == RelationshipType.OneToMany && IsBidirectional))
        {
            // Many to one is the default one-to-one. Set this record type's parent to the left record type to
            // make this a subsection rather than a default one-to-one
            resultRecordType = resultRecordType with
            {
                SubSectionParent = LeftRecordType
            };
            // The copy made by the with expression is assigned back so that later reads see the
            // parent. CreateRelatedTableTabTrait compares SubsectionParentId with the left Id.
            RightRecordType = resultRecordType;
            // The updated copy is stored before any trait refers to it.
            await Storage.Update(resultRecordType);
        }

        // Non-OneToMany cardinalities insert the link traits. A bidirectional OneToMany only adds
        // the related table tab. A plain OneToMany inserts no traits here, because the wizard was
        // given the left type as its related type.
        if (SelectedRelationshipType != RelationshipType.OneToMany)
        {
            await CreateRelationship();
        }
        else if (IsBidirectional)
        {
            Message!.RelationshipFieldResult = await CreateRelatedTableTabTrait();
            TrackCreateEvent();
        }

        // Results for the caller. IsNewRecordType tells it the right side came from the wizard.
        Message!.SelectedRelationshipType = SelectedRelationshipType;
        Message.IsNewRecordType = true;
        Message.RightSide = resultRecordType;

        // RelationshipTypeFriendlyName now reads the new type's name.
        Logger.LogInformation($"Finished creating relationship {RelationshipTypeFriendlyName}");

        await Message.Hide();
    }

    private async Task CreateRelationship()
    {
        // The name, target and ValueType are filled per cardinality below: ValueType is 1 for
        // ManyToMany, 2 for OneToOne, and 0 for the other two.
        var trait = new MutableTrait(string.Empty, DataType.Link);
        switch (SelectedRelationshipType)
        {
            case RelationshipType.ManyToMany:
                trait.Name = RightRecordType!.Name;
                trait.RelatedRecordTypeId = RightRecordType.Id;
                trait.ValueType = 1;
                break;
            case RelationshipType.ManyToOne:
                trait.Name = RightRecordType!.Name;
                trait.RelatedRecordTypeId = RightRecordType.Id;
                trait.ValueType = 0;
                break;
            // OneToMany is stored on the right side as a link back to the left. With left
            // "Customer" and right "Order", a trait named "Customer" pointing to Customer is
            // attached to Order.
            case RelationshipType.OneToMany:
                trait.Name = LeftRecordType!.Name;
                trait.RelatedRecordTypeId = LeftRecordType.Id;
                trait.ValueType = 0;
                break;
            case RelationshipType.OneToOne:
                trait.Name = RightRecordType!.Name;
                trait.RelatedRecordTypeId = RightRecordType.Id;
                trait.ValueType = 2;
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        // The owner is the right type for OneToMany and the left type for every other cardinality,
        // matching the trait target chosen above.
        var relationship = new MutableRecordTypeTrait(SelectedRelationshipType == RelationshipType.OneToMany ? RightRecordType! : LeftRecordType!, trait.ToImmutableObject());

        // A bidirectional OneToMany also gets the tab on the left side, so it can be reached from
        // both ends.
        if (SelectedRelationshipType == RelationshipType.OneToMany && IsBidirectional)
        {
            await CreateRelatedTableTabTrait();
        }

        Logger.LogInformation($"Creating new {RelationshipTypeFriendlyName} relationship. {RelationshipTypeSmartDescription}");

        // The trait is inserted before the record type trait that refers to it.
        await Storage.Insert(trait.ToImmutableObject());
        var relationshipObj = relationship.ToImmutableObject();
        await Storage.Insert(relationshipObj);

        // The inserted record type trait is handed back to the caller through the message.
        Message!.RelationshipFieldResult = relationshipObj;

        TrackCreateEvent();
    }

    /// <summary>
    /// Adds to the left record type the related table tab (a link trait of value type 3, named
    /// after the right record type in plural) that lists the right record type's records.
    /// </summary>
    private async Task<RecordTypeTrait> CreateRelatedTableTabTrait()
    {
        // The name is the right type's name in plural; for example, "Order" becomes "Orders".
        var tabTrait = new Trait(RightRecordType!.Name.Pluralize(), DataType.Link, null, null, null)
        {
            Description = RightRecordType.Description,
            RelatedRecordTypeId = RightRecordType.Id,
            ValueType = 3
        };

        // RelatedRecordTypeId is set on the field only when the right type's SubsectionParentId
        // equals the left type's Id; otherwise it stays null.
        var tabField = new RecordTypeTrait(LeftRecordType!, tabTrait, null, null)
        {
            RelatedRecordTypeId = RightRecordType.SubsectionParentId == LeftRecordType!.Id ? RightRecordType.Id : null
        };
        // Saving goes through NewTraitSetupViewModel, with value type 3 and the right type's
        // singular name.
        await new NewTraitSetupViewModel(DataType.Link, RightRecordType.Name, 3, false).Save(tabField, Storage, true);
        Logger.LogDebug("Created new related table tab trait");

        // Returned so FinishCreatingRelationshipForNewRecordType can store it as the message
        // result.
        return tabField;
    }

    private void TrackCreateEvent()
    {
        // The event carries the label text and the enum name of the cardinality.
        _analytics.TrackEvent("New relationship", new Dictionary<string, string>()
        {
            { "Type", RelationshipTypeFriendlyName },
            { "Cardinality", SelectedRelationshipType.ToString() }
        });
    }

    private static string GetRecordTypeName(RecordType? recordType)
    {
        // Returns the fallback text when no type is given, so callers never get a null name.
        return recordType?.Name ?? StringResources.Relationship_UnselectedRecordType;
    }

    private Task Cancel()
    {
        // Hides the screen without setting any result on the message.
        return Message!.Hide();
    }

    /// <summary>
    /// Left-side values come from Message, so they are raised after the base call assigns it. The
    /// right side is read from the message only after the base call.
    /// </summary>
    public override async Task OnAppeared(NewRelationshipMessage message)
    {
        await base.OnAppeared(message).ConfigureAwait(false);

        OnPropertyChanged(nameof(LeftRecordType));
        OnPropertyChanged(nameof(LeftRecordTypeIcon));
        // Going through the setter raises every right-side notice. A null RightSide clears an
        // earlier choice.
        RightRecordType = Message!.RightSide;
    }
}
