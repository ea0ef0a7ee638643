/*
 * Builds in code the view for one custom-keys configuration: a bound header, a horizontally
 * scrolling row of key buttons followed by a round add button, and a checkbox for multiple values.
 * Every binding is by property name against the inherited binding context, so that context must
 * offer Header, CustomKeys, AddCustomKeyCommand and IsMultiValue, and each item in CustomKeys must
 * offer KeyValue and ViewDialogCommand. Theme colours are fetched through GetStaticResource, which
 * prefers this view's own resources over the application's.
 */
using System.Runtime.CompilerServices;
using AsyncAwaitBestPractices.MVVM;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel;
using Galsanex.Views.Controls;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
    public partial class EditRecordTypeTraitControls : ContentView
    {
        
        // Content of the template shown for a CustomKeysConfigurationControl.
        // One custom key: its value, opening the key's dialog when tapped.
        private object LoadCustomKeyTemplate ()
        {
            // The right margin of 6 is what separates neighbouring key buttons, because the list
            // holding them sets Spacing to 0.
            var keyButton = new Button { Margin = new Thickness (0, 0, 6, 0) };
            // These paths resolve against one item of CustomKeys, which BindableLayout sets as the
            // button's binding context.
            keyButton.SetBinding (Button.TextProperty, nameof (CustomKeyConfigurationViewModel.KeyValue));
            keyButton.SetBinding (Button.CommandProperty, nameof (CustomKeyConfigurationViewModel.ViewDialogCommand));
            return keyButton;
        }

        private View LoadCustomKeysConfigurationTemplate ()
        {
            var root = new StackLayout ();

            var headerLabel = new Label ();
            headerLabel.SetBinding (Label.TextProperty, "Header");
            root.Children.Add (headerLabel);

            var keysRow = new StackLayout { Orientation = StackOrientation.Horizontal };

            var keysList = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 0
            };
            keysList.SetBinding (BindableLayout.ItemsSourceProperty, "CustomKeys");
            // Passing the method rather than a built view makes the template call it once per
            // item, so each key gets its own Button.
            BindableLayout.SetItemTemplate (keysList, new DataTemplate (LoadCustomKeyTemplate));

            // Only the key list scrolls, so the add button after it stays in the row however many
            // keys there are.
            var keysScroll = new ScrollView
            {
                Orientation = ScrollOrientation.Horizontal,
                Content = keysList
            };
            keysRow.Children.Add (keysScroll);

            var addButton = new IconButton
            {
                HeightRequest = 40,
                WidthRequest = 40,
                VerticalOptions = LayoutOptions.Center
            };
            // SetOnAppTheme uses the first value in the light theme and the second in the dark
            // theme; in dark both background and border use DarkSurfaceAlternateColor.
            addButton.SetOnAppTheme (TouchButton.BackgroundColorProperty,
                (Color) GetStaticResource ("LightSurfaceColor"),
                (Color) GetStaticResource ("DarkSurfaceAlternateColor"));
            addButton.SetOnAppTheme (TouchButton.BorderColorProperty,
                (Color) GetStaticResource ("LightSurfaceAlternateColor"),
                (Color) GetStaticResource ("DarkSurfaceAlternateColor"));
            addButton.SetBinding (TouchButton.CommandProperty, "AddCustomKeyCommand");
            // A radius of 20 is half of the 40 by 40 size, which draws the button as a circle.
            addButton.SetValue (TouchButton.CornerRadiusProperty, 20d);
            addButton.SetValue (IconButton.IconProperty, AppIcon.Add);
            addButton.SetOnAppTheme (IconButton.IconColorProperty,
                (Color) GetStaticResource ("LightOnSurfaceColor"),
                (Color) GetStaticResource ("DarkOnSurfaceColor"));
            addButton.SetValue (TouchButton.ShowBorderProperty, true);
            addButton.SetValue (TouchButton.ShowShadowProperty, true);
            keysRow.Children.Add (addButton);

            root.Children.Add (keysRow);

            var multiValueRow = new StackLayout
            {
                Margin = new Thickness (0, 6, 0, 0),
                Orientation = StackOrientation.Horizontal
            };

            var multiValueCheckBox = new CheckBox ();
            multiValueCheckBox.SetBinding (CheckBox.IsCheckedProperty, "IsMultiValue");
            multiValueRow.Children.Add (multiValueCheckBox);

            var multiValueText = new StackLayout ();
            multiValueText.Children.Add (new Label { Text = "Support Multiple Values" });
            multiValueText.Children.Add (new Label
            {
                FontSize = Device.GetNamedSize (NamedSize.Micro, typeof (Label)),
                Text = "Check to allow user to input multiple numeric text values"
            });
            multiValueRow.Children.Add (multiValueText);

            root.Children.Add (multiValueRow);

            return root;
        }

        /// <summary>
        /// A key found in this view's Resources wins; otherwise the application dictionary is
        /// indexed directly, and callers cast the result to Color, so a missing or non-colour
        /// resource fails here.
        /// </summary>
        private object GetStaticResource (string key)
        {
            if (Resources != null && Resources.TryGetValue (key, out var value))
                return value;
            return Application.Current.Resources[key];
        }
    }
}
