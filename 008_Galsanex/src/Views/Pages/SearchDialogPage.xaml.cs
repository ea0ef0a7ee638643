/*
 * Hides or restores the search tools according to whether the entry holds text, animating the
 * tools' horizontal scale and the search box's bounds together.
 */
using System;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Galsanex.ViewModel;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SearchDialogPage : PopupPage
    {
        Rectangle _originalBounds;
        double? _toolsWidth;

        public SearchDialogPage()
        {
            InitializeComponent();
        }

        async Task HideSearchTools()
        {
            // The tools' width and the box's bounds are measured only on the first hide, so every
            // later hide and restore uses those first values.
            if (_toolsWidth == null)
            {
                _toolsWidth = SearchTools.Width;
                _originalBounds = SearchBox.Bounds;
            }

            // InputTransparent also marks the tools as already hidden, so further keystrokes do
            // not animate again.
            if (SearchTools.InputTransparent)
                return;

            SearchTools.InputTransparent = true;

            // With tools 40 wide, Inflate(20, 0) gives the box 40 more width and Offset(20, 0)
            // returns its left edge to where it was, so the box grows 40 to the right.
            await Task.WhenAll(SearchTools.ScaleXTo(0),
               SearchBox.LayoutTo(SearchBox.Bounds.Inflate(_toolsWidth.Value / 2, 0).Offset(_toolsWidth.Value / 2, 0)));
        }

        async Task ShowSearchTools()
        {
            // Before the first hide there are no bounds to restore.
            if (_toolsWidth == null)
                return;

            await Task.WhenAll(SearchTools.ScaleXTo(1),
                SearchBox.LayoutTo(_originalBounds));
            SearchTools.InputTransparent = false;
        }

        /// <summary>A tap on a result picks it, as the search's Selected takes a pick.</summary>
        void OnResultTapped(object sender, EventArgs e)
        {
            ((SearchDialogViewModel)BindingContext).Search.Selected = (Galsanex.Model.RecordViewModel)((BindableObject)sender).BindingContext;
        }

        async void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.NewTextValue))
                await ShowSearchTools();
            else
                await HideSearchTools();
        }
    }
}
