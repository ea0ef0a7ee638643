/*
 * A filter group, shown without an icon or record count and not selectable, for the fields of a
 * record type reached through a trait of another filter option (RelatedParent). It turns the chain
 * of such parents into a column path and a relational filter path. When a child's selection
 * changes, it tells that parent before the normal handling runs.
 */
using System;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Query;

namespace Galsanex.ViewModel.Filtering
{
    public class NestedFormFilterOption : FormFilterOption
    {
        public TraitFilterOption RelatedParent { get; }

        public NestedFormFilterOption(RecordType recordType, IDataStorage storage, AllRecordTypesFilterOption root, TraitFilterOption relatedParent) :
            base(recordType, storage, root, null)
        {
            RelatedParent = relatedParent;
            Icon = AppIcon.None;
            ShowRecordCount = false;
            IsSelectable = false;
            Text = $"Filter nested {recordType.Name} fields";
        }

        public override bool IsExplicitSelection => false;

        /// <summary>
        /// Recursion walks up through the enclosing nested options, and each level appends its own
        /// trait node to the end of its parent's chain. For B nested under A, the result is the
        /// path A → B, paired with the outermost parent's record type.
        /// </summary>
        public (RecordColumnPath, RecordType) GetTraitPath()
        {
            // A new node is made on every call, so appending to the chain returned by the parent
            // does not alter any earlier result.
            var path = new RecordColumnPath(RelatedParent.Trait, null, null);
            if (RelatedParent.FormFilterOption is NestedFormFilterOption parent)
            {
                var parentTrait = parent.GetTraitPath();
                var tail = parentTrait.Item1;
                while (tail.Next != null)
                    tail = tail.Next;
                tail.Next = path;
                return parentTrait;
            }

            return (path, RelatedParent.RecordType);
        }

        public RelationalFilterPath GetRelationalPath()
        {
            var (traitPath, recordType) = GetTraitPath();
            return new RelationalFilterPath(traitPath.TraitPath, recordType.Id);
        }

        protected override async Task HandleChildIsSelectedChanged(object sender, SelectionChangedEventArgs e)
        {
            // The related parent's nested filter state is invalidated before the base selection
            // handling runs.
            await RelatedParent.InvalidateNestedFilterState(e);
            await base.HandleChildIsSelectedChanged(sender, e);
        }

        protected override Task<FormFilterOption> CreateRecordTypeGroupChild(RecordType childRecordType)
        {
            // This option's RelatedParent is passed on to each child created for a record type
            // group.
            return FormFilterOption.Create(childRecordType, Storage, Root, null, RelatedParent);
        }
    }
}
