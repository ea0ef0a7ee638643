/*
 * Builds the item template for custom keys: each item is a padded grid holding a transparent
 * 40-wide spacer and a rounded button, with the button's label and command bound to the item and
 * its light and dark colours taken from application resources.
 */
using System.Collections.Immutable;
using AsyncAwaitBestPractices;
using NLog;
using Galsanex.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.ViewModel;
using Galsanex.Views.Controls;
using Galsanex.Views.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
    public partial class EditRecordTypeTraitControls : ContentView
    {
        /// <summary>
        /// Resources are read once, when each item is built, so the colours are fixed values and
        /// theme changes come from SetOnAppTheme.
        /// </summary>
        private static object GetResource(string key) => Application.Current.Resources[key];

        private static DataTemplate CreateCustomKeyItemTemplate() =>
            new DataTemplate(() =>
            {
                var grid = new Grid
                {
                    Padding = new Thickness(6),
                    HeightRequest = 40,
                    VerticalOptions = LayoutOptions.Center
                };

                grid.Children.Add(new BoxView { BackgroundColor = Color.Transparent, WidthRequest = 40 });

                var keyButton = new LabelButton { Margin = new Thickness(0, 4) };

                keyButton.SetOnAppTheme<object>(TouchButton.BackgroundColorProperty,
                    GetResource("LightSurfaceAlternateColor"), GetResource("DarkSurfaceColor"));
                keyButton.SetOnAppTheme<object>(TouchButton.BorderColorProperty,
                    GetResource("LightSurfaceAlternateColor"), GetResource("DarkSurfaceAlternateColor"));
                // Binding paths are plain property names resolved against each item's
                // BindingContext; nameof only supplies the string.
                keyButton.SetBinding(TouchButton.CommandProperty, nameof(CustomKeyConfigurationViewModel.ViewDialogCommand));
                // A radius of 20 is half the 40 height, so the ends are fully rounded and a
                // 40-wide key forms a circle.
                keyButton.SetValue(TouchButton.CornerRadiusProperty, 20d);
                keyButton.HeightRequest = 40;
                keyButton.SetBinding(LabelButton.LabelTextProperty, nameof(CustomKeyConfigurationViewModel.KeyValue));
                keyButton.SetOnAppTheme<object>(LabelButton.LabelTextColorProperty,
                    GetResource("LightOnSurfaceColor"), GetResource("DarkOnSurfaceColor"));
                keyButton.MinimumWidthRequest = 40;
                keyButton.SetValue(TouchButton.ShowBorderProperty, true);
                keyButton.SetValue(TouchButton.ShowShadowProperty, true);

                grid.Children.Add(keyButton);

                return grid;
            });
    }
}
