/*
 * Default value options for select-list fields, where the default is the set of list items marked
 * as default in the parent's SelectableListConfigurationControl. Changing the strategy refreshes
 * that control's default text and items. UpdateHasChanges lets outside code add its own change
 * flag to the base one.
 */
using System.Linq;
using Newtonsoft.Json;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.ViewModel.FormDesign
{
    public class SelectListDefaultValueOptions : DefaultValueMetaDataOptions
    {
        private bool _hasChanges;

        public SelectListDefaultValueOptions(ITraitConfiguration parent, params DefaultValueStrategy[] strategies) :
            base(parent, strategies)
        {
        }


        public override bool HasChanges => base.HasChanges || _hasChanges;

        public void UpdateHasChanges(bool hasChanges)
        {
            _hasChanges = hasChanges;
            RaisePropertyChanged(nameof(HasChanges));
        }

        public override DefaultValueStrategyViewModel SelectedStrategy
        {
            get => base.SelectedStrategy;
            set
            {
                base.SelectedStrategy = value;
                var control = Parent.EditControls
                    ?.OfType<SelectableListConfigurationControl>()
                    .FirstOrDefault();
                if (control != null)
                {
                    control.InvalidateDefaultText();
                    control.InvalidateDefaultItems();
                }
            }
        }

        /// <summary>
        /// Returns null when there is no list control or no default item. Otherwise it returns the
        /// default items' Ids serialized as a JSON array; for example, two defaults give a
        /// two-element array.
        /// </summary>
        protected override object GetDefaultValue()
        {
            var control = Parent.EditControls
                ?.OfType<SelectableListConfigurationControl>()
                .FirstOrDefault();
            var ids = control?.ListItems
                ?.Where(i => i.Default)
                .Select(i => i.Id)
                .ToArray();
            if (ids == null || ids.Length == 0)
            {
                return null;
            }

            return JsonConvert.SerializeObject(ids);
        }
    }
}
