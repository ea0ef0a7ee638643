/*
 * Builds tabs and secondary toolbar items for whatever TemplateDesignerViewModel is set as binding
 * context. On each context change it unhooks the previous view model's menu collection, rebuilds
 * one tab per tab view model, then subscribes to the new menu collection, whose changes rebuild
 * the toolbar.
 */
using System.Collections.Specialized;
using Galsanex.ViewModel;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TemplateDesignerPage : ContentPage
    {
        public TemplateDesignerPage()
        {
            InitializeComponent();
        }

        public TemplateDesignerViewModel ViewModel { get; private set; }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            UpdateChildrenLayout();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (ViewModel is not null)
            {
                ViewModel.OverflowMenuItems.CollectionChanged -= OnOverflowMenuItemsChanged;
            }

            ViewModel = BindingContext as TemplateDesignerViewModel;
            // Tabs are cleared even when the new context is not a designer view model, so such a
            // context leaves no tabs, while old toolbar items stay.
            Tabs.TabItems.Clear();
            if (ViewModel is null)
            {
                return;
            }

            // Each of the designer's tabs with its view: the record types (the designer itself) and
            // the project hierarchy.
            foreach (var tab in ViewModel.TabViewModels)
            {
                var header = (View)new TabItemTemplate { parentValues = new object[] { this } }.LoadDataTemplate();
                header.BindingContext = tab;
                // A tab that is itself a designer view model gets the record types view; every
                // other tab gets the HierarchyTab resource template.
                var content = tab is TemplateDesignerViewModel
                    ? new TemplateDesignerRecordTypesTab()
                    : (View)((DataTemplate)Resources["HierarchyTab"]).CreateContent();
                Tabs.TabItems.Add(new TabViewItem { BindingContext = tab, Header = header, Content = content });
            }

            ViewModel.OverflowMenuItems.CollectionChanged += OnOverflowMenuItemsChanged;
            // The event only fires on later changes, so this direct call fills the toolbar with
            // items already present.
            OnOverflowMenuItemsChanged(ViewModel.OverflowMenuItems, null);
        }

        /// <summary>The designer's actions (save, save as template, edit details) as toolbar items.</summary>
        private void OnOverflowMenuItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Event args are ignored and the whole toolbar is rebuilt, keeping it in collection
            // order.
            ToolbarItems.Clear();
            foreach (var item in ViewModel.OverflowMenuItems)
            {
                ToolbarItems.Add(new ToolbarItem { Text = item.Text, Command = item.SelectCommand, Order = ToolbarItemOrder.Secondary });
            }
        }
    }
}
