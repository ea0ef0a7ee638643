/*
 * Builds, in code, the views shown for one subscription entry: a vertical stack holding a bold
 * "Plan:" caption beside the plan name, a small subscription id, a bold "Owner:" caption beside
 * the owner name, an italic owner email, and a separator at the bottom. The value labels bind to
 * property paths on the entry's binding context, so one layout serves every entry. The id and
 * email take light and dark theme text colors from application resources, falling back to the
 * default color when a resource is missing.
 */
using Galsanex.Views.Controls;
using Xamarin.Forms;

namespace Galsanex.Views.Pages
{
    public partial class NewDatabaseSetupPage : global::Rg.Plugins.Popup.Pages.PopupPage
    {
        private sealed partial class SubscriptionTemplate
        {
            /// <summary>
            /// Each call builds a fresh tree, so no view instance is shared between entries.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var root = new StackLayout
                {
                    Spacing = 0D,
                    Padding = new Thickness(6D)
                };

                var planRow = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Margin = new Thickness(0D)
                };
                var planCaption = new Label
                {
                    Text = "Plan:",
                    FontAttributes = FontAttributes.Bold
                };
                planRow.Children.Add(planCaption);
                var planName = new Label();
                // The path is a string resolved against the binding context at runtime; a path
                // that matches no property leaves the label blank instead of throwing.
                planName.SetBinding(Label.TextProperty, "SubscriptionPlanName");
                planRow.Children.Add(planName);
                root.Children.Add(planRow);

                var subscriptionId = new Label
                {
                    FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                    VerticalOptions = LayoutOptions.Center,
                    VerticalTextAlignment = TextAlignment.Center
                };
                subscriptionId.SetBinding(Label.TextProperty, "SubscriptionId");
                // Both colors are read once, when the tree is built, so later changes to these
                // resources do not reach this label.
                subscriptionId.SetAppThemeColor(Label.TextColorProperty,
                    GetColorResource("LightOnSurfaceAlternateColor"),
                    GetColorResource("DarkOnSurfaceAlternateColor"));
                root.Children.Add(subscriptionId);

                var ownerRow = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Margin = new Thickness(0D)
                };
                var ownerCaption = new Label
                {
                    Text = "Owner:",
                    FontAttributes = FontAttributes.Bold
                };
                ownerRow.Children.Add(ownerCaption);
                var ownerName = new Label();
                ownerName.SetBinding(Label.TextProperty, "OwnerDisplayName");
                ownerRow.Children.Add(ownerName);
                root.Children.Add(ownerRow);

                var ownerEmail = new Label
                {
                    FontAttributes = FontAttributes.Italic
                };
                ownerEmail.SetBinding(Label.TextProperty, "OwnerEmail");
                ownerEmail.SetAppThemeColor(Label.TextColorProperty,
                    GetColorResource("LightOnSurfaceAlternateColor"),
                    GetColorResource("DarkOnSurfaceAlternateColor"));
                root.Children.Add(ownerEmail);

                // The 6-unit top margin keeps the separator clear of the email line above it.
                var separator = new SeparatorView
                {
                    Margin = new Thickness(0D, 6D, 0D, 0D)
                };
                root.Children.Add(separator);

                return root;
            }

            private static Color GetColorResource(string key)
            {
                // Each test guards the next; no running application, an absent key, or a value
                // that is not a Color (a string, for example) all fall through to the default.
                if (Application.Current != null
                    && Application.Current.Resources.TryGetValue(key, out var value)
                    && value is Color color)
                {
                    return color;
                }

                return Color.Default;
            }
        }
    }
}
