/*
 * Supplies two XAML helpers for the design page: a converter that turns a nesting depth into row
 * padding, indenting deeper rows further, and a template selector that picks a tab's data template
 * from the type of its view model.
 */
using System;
using System.Globalization;
using Galsanex.ViewModel;
using Xamarin.Forms;
using Xamarin.CommunityToolkit.ObjectModel;


using Galsanex.Models;
using Xamarin.Essentials;
using Rg.Plugins.Popup.Extensions;

using SkiaSharp;
using SkiaSharp.Views.Forms;


namespace Galsanex.Views.Pages
{
    public class DepthToPaddingConverter : IValueConverter
    {
        public int HorizontalPadding { get; set; } = 8;
        public int VerticalPadding { get; set; } = 6;
        public int InitialHorizontalPadding { get; set; } = 8;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Convert.ToInt32 turns a null binding value into 0, so such rows get the top-level
            // padding.
            var depth = System.Convert.ToInt32(value);
            var vpadding = VerticalPadding / 2d;
            // Nested rows get half the vertical padding and a left indent that grows by
            // HorizontalPadding per level; with the defaults, depth 2 gives left 24, top and
            // bottom 3, right 8.
            if (depth > 0)
                return new Thickness(
    HorizontalPadding * depth + InitialHorizontalPadding,
                    vpadding,
    HorizontalPadding,
                    vpadding
                    );
            else
                return new Thickness(InitialHorizontalPadding, VerticalPadding);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }

    public class TemplateDesignTabSelector : DataTemplateSelector
    {
        public DataTemplate RecordTypesAndGroups { get; set; }
        public DataTemplate ProjectHierarchy { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            if (item is TemplateDesignerViewModel)
                return RecordTypesAndGroups;
            else if (item is ProjectHierarchyViewModel)
                return ProjectHierarchy;

            // Any other item type yields no template.
            return null;
        }
    }

}
