/*
 * Builds the import page's list of import issues in code. Two stacked bindable layouts are fed by
 * the error list and the warning list of the inherited binding context, and each item becomes a
 * horizontal row with a theme-coloured icon and the item's text. Warning rows start from the error
 * row and swap its icon and colours. Colours come from the page's resources first, then from the
 * application's.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using AsyncAwaitBestPractices;
using AsyncAwaitBestPractices.MVVM;
using Galsanex.Model;
using Galsanex.ViewModel;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    public partial class ImportPage : ContentPage
    {
        private View CreateImportIssuesView()
        {
            var issuesLayout = new StackLayout();

            var errorsLayout = new StackLayout();
            errorsLayout.SetBinding(BindableLayout.ItemsSourceProperty, nameof(ImportIssuesViewModel.ImportErrors));
            // The template factory runs once for each item, so every row gets its own controls.
            BindableLayout.SetItemTemplate(errorsLayout, new DataTemplate(CreateImportErrorItemView));
            issuesLayout.Children.Add(errorsLayout);

            var warningsLayout = new StackLayout();
            warningsLayout.SetBinding(BindableLayout.ItemsSourceProperty, nameof(ImportIssuesViewModel.ImportWarnings));
            BindableLayout.SetItemTemplate(warningsLayout, new DataTemplate(CreateImportWarningItemView));
            issuesLayout.Children.Add(warningsLayout);

            return issuesLayout;
        }

        private object CreateImportErrorItemView()
        {
            var itemLayout = new StackLayout
            {
                Margin = new Thickness(24d, 0d, 16d, 0d),
                Orientation = StackOrientation.Horizontal
            };

            var icon = new AppIconView();
            icon.SetValue(AppIconView.IconProperty, AppIcon.Error);
            icon.SetOnAppTheme<object>(AppIconView.IconColorProperty,
                FindPageResource("LightErrorColor"),
                FindPageResource("DarkErrorColor"));
            icon.SetValue(AppIconView.IconSizeProperty, 18d);
            icon.VerticalOptions = LayoutOptions.Center;
            itemLayout.Children.Add(icon);

            var messageLabel = new Label
            {
                FontSize = 13d,
                VerticalOptions = LayoutOptions.Center
            };
            // The path "." binds to the item itself, so the label shows the item's string form.
            messageLabel.SetBinding(Label.TextProperty, ".");
            itemLayout.Children.Add(messageLabel);

            return itemLayout;
        }

        /// <summary>
        /// A warning row: the error row's layout with the warning icon in the warning colours.
        /// </summary>
        private object CreateImportWarningItemView()
        {
            // This relies on the icon being the error row's first child. Reordering that row's
            // children would make the cast below fail.
            var itemLayout = (StackLayout)CreateImportErrorItemView();
            var icon = (AppIconView)itemLayout.Children[0];
            icon.SetValue(AppIconView.IconProperty, AppIcon.Warning);
            // This replaces the error colours that were set when the row was built.
            icon.SetOnAppTheme<object>(AppIconView.IconColorProperty,
                FindPageResource("LightWarningColor"),
                FindPageResource("DarkWarningColor"));
            return itemLayout;
        }

        private object FindPageResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
            {
                return value;
            }

            // A key missing from both dictionaries is not caught here.
            return Application.Current.Resources[key];
        }
    }
}
