using System.Threading.Tasks;

using CommunityToolkit.Mvvm.Input;

using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;

namespace Galsanex.ViewModel.Filtering
{
    public partial class AppliedTraitFilterOption
        : CascadingSelectionItem, IAppliedTraitFilter
    {
        /// <summary>
        /// The ctor for applied filter items.
        /// </summary>
        /// The filter's host. <br/>
        /// The filter itself that is wrapped and presented to the filter UI. <br/>
        /// Displays a child as toggled in a group or not.
        public AppliedTraitFilterOption(
            TraitFilterOption parent,
            TraitFilter traitFilter,
            bool initialSelectedState
        )
            : base(
                host: parent.Host,
                text: traitFilter.DisplayName,
                default(AppIcon),
                color: "#5f5f5f",
                initialSelectedState,
                children: null
            )
        {
            // The filter takes its record type from the parent option; the icon and color below
            // are replaced only when that type has an icon, otherwise the base defaults stay.
            RecordType = parent.RecordType;
            IsSelectable = true;
            TraitFilter = traitFilter;

            if (RecordType?.Icon != null)
            {
                Icon = RecordType.GetIcon();
                Color = RecordType.Color;
            }
            
            ParentTraitOption = parent;
            // The edit button on this item deletes it rather than opening an editor; editing goes
            // through Click.
            EditCommand = new AsyncRelayCommand(QuickDelete);
            EditCommandIcon = AppIcon.Close;
            
            // Filters reached through a relational path get a name from the parent that shows the
            // nesting.
            if (traitFilter.RelationalPath != null)
            {
                UpdateNestedFilterName(parent);
            }
        }

        /// <summary>
        /// Prefixes the filter's name with the relationship fields it is reached through, outermost
        /// first, for example "Site > Owner > Name is Bob".
        /// </summary>
        private void UpdateNestedFilterName(TraitFilterOption parent)
        {
            var names = new List<string> { Text };
            var recordTypeOption = parent.RecordTypeFilterOption;
            while (recordTypeOption is NestedRecordTypeFilterOption nested)
            {
                names.Insert(0, nested.RelatedParent.Trait.Name);
                recordTypeOption = nested.RelatedParent.RecordTypeFilterOption;
            }

            Text = string.Join(" > ", names);
        }

        private async Task QuickDelete()
        {
            // Deselect before removal so the host sees the selection change while the item is
            // still in the tree.
            if (IsSelected.GetValueOrDefault())
            {
                await SetIsSelected(false, SelectionChangeSource.Self, this);
            }
            
            // Items built by the deleted-record constructor have no parent, so they are only
            // deselected here.
            if (ParentTraitOption is null)
            {
                return;
            }
            
            // Children is UI-bound, so removal runs on the UI thread.
            await App.InvokeOnUIAsync(() =>
            {
                ParentTraitOption.Children.Remove(this);
                // Removing the last child means the parent no longer shows as a group.
                if (ParentTraitOption.Children.Count == 0)
                {
                    ParentTraitOption.IsGroup = false;
                }
            });
        }

        /// <summary>
        /// A ctor for applied trait filters that target deleted relational record paths.
        /// Sort of a compromise so that we don't "lose" a saved filter just because the
        /// target record was deleted.
        /// </summary>
        public AppliedTraitFilterOption(
            ICascadingSelectionHost host,
            TraitFilter filter,
            bool initialSelectedState = true
        )
            : base(
                host: host,
                text: filter.DisplayName,
                AppIcon.BlockedCircle,
                color: "#5f5f5f",
                initialSelectedState,
                null
            )
        {
            // Only the host and filter are set here, so ParentTraitOption and RecordType stay null
            // for these items.
            TraitFilter = filter;
        }

        public TraitFilterOption ParentTraitOption { get; }

        /// <summary>
        /// Only a definite true counts as an explicit choice; null and false do not.
        /// </summary>
        public override bool IsExplicitSelection
        {
            get { return IsSelected.GetValueOrDefault(); }
        }

        public RecordType? RecordType { get; }

        public RecordTypeTrait RecordTypeTrait
        {
            get { return ParentTraitOption.RecordTypeTrait; }
        }

        public TraitFilter TraitFilter { get; }

        protected override Task Click()
        {
            if (ParentTraitOption is null)
            {
                return Task.CompletedTask;
            }

            return new TraitFilterEditorMessage(ParentTraitOption.RecordTypeTrait, ParentTraitOption.RecordTypeFilterOption).Show();
        }
        
        protected override async Task OnIsSelectedChanged(
            bool? previous,
            bool? value,
            SelectionChangeSource source,
            CascadingSelectionItem? originator
        )
        {
            await base.OnIsSelectedChanged(previous, value, source, originator);

            // Only turning the filter on toggles the parent; deselecting leaves the parent's state
            // alone.
            if (!IsSelected.GetValueOrDefault() || ParentTraitOption is null)
            {
                return;
            }

            ParentTraitOption.IsToggled = true;
        }
    }
}
