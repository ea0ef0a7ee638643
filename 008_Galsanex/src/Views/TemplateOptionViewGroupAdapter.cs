/*
 * Groups template options for the grouped view adapter, using each option's GroupName as its group
 * key.
 */
using Galsanex.ViewModel;
using Galsanex.Views.Behaviors;

namespace Galsanex.Views
{
    public class TemplateOptionViewGroupAdapter : GroupedViewAdapter<TemplateOption>
    {
        protected override string GetGroupForItem(TemplateOption item)
        {
            return item.GroupName;
        }
    }
}
