/*
 * Chooses the view template for each tab of a record-type editor. An item that is a menu item
 * keyed by an EditRecordTypeViewModel.Tabs value gets the matching template property, then
 * DefaultTemplate, then a shared built-in template with a bold centered "Tab view not found"
 * message.
 */
using System;
using Galsanex.ViewModel;
using Xamarin.Forms;

namespace Galsanex.Views.Pages {
    public sealed class EditFormTabItemSelector : DataTemplateSelector
    {
        /// <summary>
        /// Each tab template is optional; a null one defers to DefaultTemplate.
        /// </summary>
        public DataTemplate FieldsTemplate { get; set; }
        public DataTemplate ConditionsTemplate { get; set; }
        public DataTemplate RelationshipsTemplate { get; set; }
        public DataTemplate TabsTemplate { get; set; }

        public DataTemplate DefaultTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // A null item also fails this pattern match, so it gets the fallback template.
            if (!(item is MenuItem<EditRecordTypeViewModel.Tabs> menuItem))
            {
                return UnMatchedTemplate.Value;
            }

            switch (menuItem.Key)
            {
                case EditRecordTypeViewModel.Tabs.Fields:
                    return FieldsTemplate ?? DefaultTemplate ?? UnMatchedTemplate.Value;
                case EditRecordTypeViewModel.Tabs.Conditions:
                    return ConditionsTemplate ?? DefaultTemplate ?? UnMatchedTemplate.Value;
                case EditRecordTypeViewModel.Tabs.Relationships:
                    return RelationshipsTemplate ?? DefaultTemplate ?? UnMatchedTemplate.Value;
                case EditRecordTypeViewModel.Tabs.Tabs:
                    return TabsTemplate ?? DefaultTemplate ?? UnMatchedTemplate.Value;
            }

            // Reached for any Tabs value the four cases above do not handle.
            return UnMatchedTemplate.Value;
        }

        /// <summary>
        /// Built on first use and shared by every selector instance, so all unmatched items reuse
        /// one template object.
        /// </summary>
        private static readonly Lazy<DataTemplate> UnMatchedTemplate = new Lazy<DataTemplate>(() =>
        {
            return new DataTemplate(() =>
            {
                var grid = new Grid();
                var label = new Label
                {
                    FontAttributes = FontAttributes.Bold,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    Text = "Tab view not found"
                };
                grid.Children.Add(label);
                return grid;
            });
        });
    }
}
