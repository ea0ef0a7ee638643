/*
 * Models one node in a tree of selectable record columns. Each node wraps a RecordTypeTrait, and
 * its children load on demand in InvalidateChildren. A link trait expands to the traits of the
 * related record type, and a point, line or polygon geospatial trait expands to one
 * ExplodedTraitOption per exploded index. Each child subscribes its parent to its PropertyChanged,
 * so changes to IsSelected or HasSelectedChildren climb to the root. Expanding a node hides its
 * siblings and collapsing shows them again. GetTraitPath turns a node's ancestry into a chain of
 * RecordColumnPath objects.
 */
using System;
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using TraitValueTypes = Galsanex.Storage.Model.TraitValueTypes;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;
using DorneBex.Core.Units;
using DorneBex.Gis.Units;

namespace Galsanex.ViewModel
{
    public partial class TraitColumnViewModel : ViewModelBase
    {
        /// <summary>
        /// Name falls back to the trait's name, and IsVisible starts true. Subscribing the parent
        /// lets this node's selection changes raise HasSelectedChildren on each ancestor in turn.
        /// </summary>
        public TraitColumnViewModel(RecordTypeTrait recordTypeTrait, IDataStorage storage, ILogger logger, TraitColumnViewModel parent = null, UnitSystem? unitSystem = null, UnitPreference unitPref = null, string name = null)
            : base(logger)
        {
            RecordTypeTrait = recordTypeTrait;
            Storage = storage;
            Parent = parent;
            _unitSystem = unitSystem;
            _unitPreference = unitPref;
            Name = name ?? recordTypeTrait?.Trait?.Name;
            RecordType = recordTypeTrait?.RecordType;
            _isVisible = true;
            if (parent != null)
            {
                PropertyChanged += parent.OnChildPropertyChanged;
            }
        }

        public RecordTypeTrait RecordTypeTrait { get; }
        public AppIcon? Icon => RecordTypeTrait?.GetIcon();
        public int? SortOrder => RecordTypeTrait?.SortOrder;
        public IDataStorage Storage { get; }
        public TraitColumnViewModel Parent { get; }
        bool _isVisible;
        public bool IsVisible
        {
            get => _isVisible;
            set => SetProperty(ref _isVisible, value);
        }
        public string Name { get; }
        bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        /// <summary>
        /// Searches the whole loaded subtree; children not yet loaded (null) count as unselected.
        /// </summary>
        public bool HasSelectedChildren
        {
            get
            {
                if (Children != null)
                {
                    return Children.Any(c => c.IsSelected || c.HasSelectedChildren);
                }

                return false;
            }
        }

        AsyncRelayCommand _toggleCommand;
        public AsyncRelayCommand ToggleColumnCommand => _toggleCommand ?? (_toggleCommand = new AsyncRelayCommand(ToggleSelected));

        public RecordType RecordType { get; private set; }

        IList<TraitColumnViewModel> _children;
        public IList<TraitColumnViewModel> Children
        {
            get => _children;
            set
            {
                if (SetProperty(ref _children, value))
                    OnPropertyChanged(nameof(CanHaveChildren));
            }
        }

        string _childrenColor;
        public string ChildrenColor
        {
            get
            {
                return _childrenColor;
            }
            set
            {
                SetProperty(ref _childrenColor, value);
            }
        }

        AppIcon _childIcon;
        public AppIcon ChildIcon
        {
            get
            {
                return _childIcon;
            }
            set
            {
                SetProperty(ref _childIcon, value);
            }
        }

        bool _showChildren;
        public bool ShowChildren
        {
            get => _showChildren;
            set => SetProperty(ref _showChildren, value);
        }

        AsyncRelayCommand _toggleChildrenCommand;
        public AsyncRelayCommand ToggleChildrenCommand => _toggleChildrenCommand ?? (_toggleChildrenCommand = new AsyncRelayCommand(ToggleShowChildren));

        AsyncRelayCommand _updateChildrenVisibilityCommand;
        public AsyncRelayCommand UpdateChildrenVisibilityCommand => _updateChildrenVisibilityCommand ?? (_updateChildrenVisibilityCommand = new AsyncRelayCommand(UpdateChildrenVisibility));

        /// <summary>
        /// Set during a fetch so the node can be expandable before or without populated Children.
        /// Geospatial fetches set it to true, while link fetches set it only when the related type
        /// has traits.
        /// </summary>
        bool _canHaveChildren;
        public bool CanHaveChildren => _canHaveChildren || (Children != null && Children.Count > 0);

        /// <summary>
        /// Passed unchanged to every child and used when naming exploded options.
        /// </summary>
        UnitSystem? _unitSystem;
        UnitPreference _unitPreference;

        /// <summary>
        /// Preload the record type
        /// </summary>
        public async Task Load()
        {
            // Only resolves RecordType; children are loaded later by InvalidateChildren.
            await InvalidateForm();
        }

        /// <summary>
        /// Called by a child after its selection toggles. Suppose nothing under this node is still
        /// selected, it is expanded, and the parent still reports a selection (this node itself
        /// being selected, or a sibling subtree). It then collapses and makes every sibling, itself
        /// included, visible again. Without a parent nothing changes.
        /// </summary>
        protected void NotifyHasSelectedChildrenChanged()
        {
            OnPropertyChanged(nameof(HasSelectedChildren));

            if (!HasSelectedChildren)
            {
                if (ShowChildren && Parent?.HasSelectedChildren == true)
                {
                    // Turn off show children because there's no more children
                    ShowChildren = false;

                    // Update sibling visibilities to all show now
                    foreach (var sibling in Parent.Children)
                    {
                        sibling.IsVisible = true;
                    }
                }
            }
        }

        /// <summary>
        /// Loads children if needed, then hides every other sibling while this node is expanded and
        /// shows them when it is collapsed; a root node only loads.
        /// </summary>
        async Task UpdateChildrenVisibility()
        {
            await InvalidateChildren();

            if (Parent != null)
            {
                // Update sibling visibility when this node is toggled
                foreach (var sibling in Parent.Children)
                {
                    if (sibling != this)
                    {
                        sibling.IsVisible = !ShowChildren;
                    }
                }
            }
        }

        async Task ToggleShowChildren()
        {
            // ShowChildren is flipped first because UpdateChildrenVisibility reads the new value.
            ShowChildren = !ShowChildren;

            await UpdateChildrenVisibility();
        }

        Task ToggleSelected()
        {
            IsSelected = !IsSelected;
            // The parent is told directly, besides the PropertyChanged bubbling, so it can
            // collapse once its last selected child is cleared.
            Parent?.NotifyHasSelectedChildrenChanged();

            return Task.CompletedTask;
        }

        public async Task InvalidateChildren()
        {
            // A non-null Children, even an empty one, marks the node as loaded, so children are
            // fetched at most once per node. Data types other than link and geospatial leave
            // Children null, so each call repeats these checks.
            if (Children != null)
            {
                return;
            }

            if (this is ExplodedTraitOption)
            {
                // Exploded traits don't have children
                return;
            }
            var traitType = RecordTypeTrait.Trait.DataType;
            if (traitType == DataType.Link)
            {
                await FetchRelatedChildFields();
            }
            if(traitType == DataType.GeoSpatial)
            {
                // ValueType holds the geospatial kind, and kinds other than point, line and
                // polygon leave the node without children.
                switch((TraitValueTypes.GeoSpatialValueTypes)RecordTypeTrait.Trait.ValueType.Value)
                {
                    case TraitValueTypes.GeoSpatialValueTypes.Point:
                        FetchExplodedGeoOptions<GeoPointExplodedIndexes>();
                        break;
                    case TraitValueTypes.GeoSpatialValueTypes.Line:
                        FetchExplodedGeoOptions<GeoLineExplodedIndexes>();
                        break;
                    case TraitValueTypes.GeoSpatialValueTypes.Polygon:
                        FetchExplodedGeoOptions<GeoPolygonExplodedIndexes>();
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Creates one child per value of T, in the order Enum.GetValues returns, each sharing this
        /// node's trait. _canHaveChildren is set before Children so the CanHaveChildren
        /// notification raised by the setter already sees it.
        /// </summary>
        void FetchExplodedGeoOptions<T>() where T : Enum
        {
            var childTraits = new List<TraitColumnViewModel>();
            var enumValues = Enum.GetValues(typeof(T)).OfType<T>();
            foreach (var enumValue in enumValues)
            {
                childTraits.Add(ExplodedTraitOption.CreateExplodedTraitOptionFromIndex(enumValue, RecordTypeTrait, Storage, Logger, this, _unitSystem, _unitPreference));
            }
            ChildIcon = AppIcon.JoinChildren;
            ChildrenColor = "#5f5f5f";
            _canHaveChildren = true;
            Children = childTraits;
        }

        async Task FetchRelatedChildFields()
        {
            // Get the related collection and trait
            var recordType = await Storage.LookupAsync<RecordType>(RecordTypeTrait.GetRelationshipRecordTypeId());

            // If we can get the trait, make a shortcut to it
            var traitsInItem = await Storage.GetRecordTypeTraits(recordType);
            // An empty trait list leaves _canHaveChildren false and Children empty, so
            // CanHaveChildren is false.
            var hasChildren = traitsInItem.Count > 0;

            _canHaveChildren = hasChildren;
            var childTraits = new List<TraitColumnViewModel>();
            foreach (var traitInItem in traitsInItem)
            {
                // Create the column view model with any preloadedinformation
                var viewModel = new TraitColumnViewModel(traitInItem, Storage, Logger, this, _unitSystem, _unitPreference);
                childTraits.Add(viewModel);
            }
            ChildIcon = AppIcon.Shortcut;
            // Children here take the related record type's color, while exploded options use a
            // fixed color.
            ChildrenColor = recordType.Color;
            Children = childTraits;
        }

        /// <summary>
        /// Raising HasSelectedChildren here fires this node's own PropertyChanged, which its parent
        /// handles the same way, so one child toggle reaches the root.
        /// </summary>
        private void OnChildPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Need to watch children's change of selection to propagate to us
            if (e.PropertyName.Equals(nameof(IsSelected), System.StringComparison.Ordinal) ||
                e.PropertyName.Equals(nameof(HasSelectedChildren), System.StringComparison.Ordinal))
            {
                OnPropertyChanged(nameof(HasSelectedChildren));
            }
        }

        async Task InvalidateForm()
        {
            // Uses the record type already attached to the trait and only looks it up by id when
            // that is null.
            RecordType = RecordTypeTrait.RecordType ?? await Storage.LookupAsync<RecordType>(RecordTypeTrait.RecordTypeId);
        }

        /// <summary>
        /// Builds paths from this node up through each ancestor, root included, so paths runs from
        /// leaf to root. Each new path receives the one before it and becomes that path's Previous.
        /// Example: B under A under root R gives [B, A, R]; R is returned, and if its Next is still
        /// null it is set to A. Each path's ParentIcon and ParentColor come from its node's parent,
        /// so the root's are null. A root node returns null.
        /// </summary>
        public RecordColumnPath GetTraitPath()
        {
            if (Parent == null)
            {
                return null;
            }
            var traitCursor = Parent;
            var paths = new List<RecordColumnPath> { new RecordColumnPath(this.RecordTypeTrait.Trait, null, null) { ParentIcon = traitCursor?.ChildIcon, ParentColor = traitCursor?.ChildrenColor } };
            while (traitCursor != null)
            {
                // Get the RecordTypeTrait of the child
                var lastPath = paths.Last();
                var rowColPath = new RecordColumnPath(traitCursor.RecordTypeTrait.Trait, null, lastPath) {
                    ParentIcon = traitCursor.Parent?.ChildIcon,
                    ParentColor = traitCursor.Parent?.ChildrenColor
                };
                lastPath.Previous = rowColPath;
                paths.Add(rowColPath);
                traitCursor = traitCursor.Parent;
            }

            var ret = paths.Last();
            if (ret.Next == null && paths.Count > 1)
            {
                ret.Next = paths[paths.Count - 2];
            }

            return ret;
        }
    }

    /// <summary>
    /// A child for one exploded index of a geospatial trait. It keeps the parent's RecordTypeTrait,
    /// and InvalidateChildren gives it no children.
    /// </summary>
    class ExplodedTraitOption : TraitColumnViewModel
    {
        public int ExplodedIndex { get; }
        public ExplodedTraitOption(string explodedTraitName, int explodedIndex, RecordTypeTrait recordTypeTrait, IDataStorage storage, ILogger logger, TraitColumnViewModel parent, DorneBex.Core.Units.UnitSystem? unitSystem, DorneBex.Gis.Units.UnitPreference unitPreference)
            : base(recordTypeTrait, storage, logger, parent, unitSystem, unitPreference, explodedTraitName)
        {
            ExplodedIndex = explodedIndex;
        }
        /// <summary>
        /// With both a unit system and a unit preference, the name comes from the unit-aware header
        /// helper using the trait; otherwise, it comes from the index alone. The index is stored as
        /// its integer value.
        /// </summary>
        public static ExplodedTraitOption CreateExplodedTraitOptionFromIndex<T>(T index, RecordTypeTrait recordTypeTrait, IDataStorage storage, ILogger logger, TraitColumnViewModel parent, DorneBex.Core.Units.UnitSystem? unitSystem = null, UnitPreference unitPreference = null) where T : Enum
        {
            string explodedTraitName = null;
            if (unitSystem != null && unitPreference != null)
            {
                explodedTraitName = RecordDataColumnHeader.GetExplodedTraitName(Convert.ToInt32(index), recordTypeTrait.Trait, unitSystem.Value, unitPreference);
            }
            else
            {
                explodedTraitName = RecordDataColumnHeader.GetGeoExplodedTraitName(index);
            }

            return new ExplodedTraitOption(explodedTraitName, Convert.ToInt32(index), recordTypeTrait, storage, logger, parent, unitSystem, unitPreference);
        }
    }
}
