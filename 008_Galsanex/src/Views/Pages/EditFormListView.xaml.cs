using System;
using Galsanex.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    /// <summary>
    /// The trait rows of one tab of the record type editor; the TabView hands in the EditRecordTypeTab
    /// as binding context.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditFormListView : ContentView
    {
        public EditFormListView()
        {
            InitializeComponent();
        }

        /// <summary>A field tapped: the tab opens it (the Fields tab opens its Edit screen).</summary>
        private async void OnTraitTapped(object sender, EventArgs e)
        {
            if (BindingContext is EditRecordTypeTab tab && ((BindableObject)sender).BindingContext is RecordTypeTraitItemViewModel item)
            {
                await tab.OnItemClick(item);
            }
        }

        /// <summary>A row's ⋯: its menu (the row's last child) shown or hidden.</summary>
        private void OnMenuClicked(object sender, EventArgs e)
        {
            var row = (StackLayout)((View)sender).Parent.Parent;
            var menu = row.Children[row.Children.Count - 1];
            menu.IsVisible = !menu.IsVisible;
        }
    }
}
