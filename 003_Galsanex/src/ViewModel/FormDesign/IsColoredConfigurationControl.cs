/*
 * Edits whether a trait's select-list options support color. The constructor reads the starting
 * flag from the stored metadata. Setting the flag also copies it to the parent's first
 * SelectableListConfigurationControl. CommitChanges writes the flag back into the trait's
 * metadata.
 */
using System.Linq;
using System.Threading.Tasks;

namespace Galsanex.ViewModel.FormDesign
{
    public class IsColoredConfigurationControl : EditControlViewModel
    {
        private bool _isColored;

        public IsColoredConfigurationControl(ITraitConfiguration parent)
            : base(parent, "Is Colored")
        {
            var options = Trait.MetaData?.SelectListOptions;
            if (options != null)
            {
                if (options.SupportsColor.HasValue)
                {
                    IsColored = options.SupportsColor.Value;
                }
            }
        }

        public bool IsColored
        {
            get => _isColored;
            set
            {
                // Set returns true only when the value really changes, so the sibling control is
                // updated only on a real change.
                if (Set(ref _isColored, value))
                {
                    var isColor = Parent.EditControls?.OfType<SelectableListConfigurationControl>().FirstOrDefault();

                    if (isColor != null)
                    {
                        isColor.IsColored = value;
                    }
                }
            }
        }

        /// <summary>
        /// When no options are stored at all, this reports a change even if IsColored is false.
        /// </summary>
        public override bool HasChanges =>
            Trait.MetaData?.SelectListOptions is not {} options
            || options.SupportsColor != IsColored;

        public override async Task CommitChanges()
        {
            await DetermineEditMode(true);
            
            var options = Trait.MetaData?.SelectListOptions ?? new Storage.Model.MetaData.SelectListOptions();

            options = options with
            {
                SupportsColor = IsColored
            };

            // Missing metadata or options start from new default records. The with copies keep
            // every other field and replace only these.
            Trait.MetaData = (Trait.MetaData ?? new Storage.Model.MetaData.TraitMetaData()) with
            {
                SelectListOptions = options
            };
        }
    }
}
