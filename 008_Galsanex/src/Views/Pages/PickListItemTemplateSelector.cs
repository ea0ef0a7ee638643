/*
 * Picks each list item's template from the ActualItemTemplate of the selector on the enclosing
 * PickListPage.
 */
using Xamarin.Forms;
using Galsanex.Views.Controls;
using Xamarin.Forms.Internals;

namespace Galsanex.Views.Pages
{
	public class PickListItemTemplateSelector : DataTemplateSelector
	{
		private PickListSelector _selector;

		protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
		{
			var ve = container as VisualElement;
			// The selector is cached once found; until then, each call searches the container's
			// parents again and returns null.
			_selector ??= ve?.FindParentOfType<PickListPage>()?.Selector;
			return _selector?.ActualItemTemplate;
		}
	}
}
