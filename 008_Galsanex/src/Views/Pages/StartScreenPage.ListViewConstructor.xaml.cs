/*
 * Builds the start screen page and gives its list a row template made in code instead of XAML.
 * Each row is bound to one StartScreenItem. A check box is bound to the row's selection flag. An
 * icon is bound to the row's icon and colour. A bold label shows the record name and a small
 * right-aligned label shows the display date. Tapping a row runs the page view model's
 * SelectItemCommand with that row's item. Errors during construction are logged and swallowed, so
 * the page may still be created without a template.
 */
using System;
using System.Reactive.Linq;
using NLog;
using Galsanex.Interfaces;
using Galsanex.Logging;
using Galsanex.Model.Extensions;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Filtering;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StartScreenPage : ContentPageWithSearch
    {
        /// <summary>
        /// The logger is named after the page, so these log entries can be filtered by that name.
        /// </summary>
        Logger _logger = NLog.LogManager.GetLogger(nameof(StartScreenPage));

        public StartScreenPage()
        {
            try
            {
                // Must run before the template is assigned, because it creates the ListView that
                // the next statement uses.
                InitializeComponent();

                // The factory runs each time the list creates a cell, not here. An error inside
                // it, such as a missing resource, is therefore not caught by the surrounding try.
                ListView.ItemTemplate = new DataTemplate(() =>
                {
                    //Create views with bindings for displaying each property.
                    var layout = new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal,

                        Effects = 
                        {
                            new Effects.TouchEffectWorkaround() { CascadeWorkaround = false },
                        },

                        //Create a visual representation of each cell, in this case an Image and some Text
                        Children =
                        {
                            new CheckBox() // Selected
                            {
                                // The resource indexer throws if the key is absent from the
                                // application resources, and this happens on the first cell the
                                // list creates.
                                Color = (Color)App.Current.Resources["SecondaryColor"],
                                HorizontalOptions = LayoutOptions.Start,
                            }
                                .Edit((v) => v.SetBinding(CheckBox.IsCheckedProperty, new Binding(nameof(StartScreenItem.Result) + "." + nameof(RecordViewModel.IsSelected)))),

                            new AppIconView() // Icon
                            {
                                HorizontalOptions = LayoutOptions.Start,

                                Effects =
                                {
                                    new Effects.TouchEffectWorkaround()
                                }, 
                            }
                                .Edit(v =>
                                {
                                    // A fixed width of 18 keeps the icon column the same on every
                                    // row, so the name labels line up.
                                    v.VerticalOptions = LayoutOptions.Center;
                                    v.WidthRequest = 18;
                                })
                                .SetBinding(AppIconView.IconProperty, new Binding(nameof(StartScreenItem.Result) + "." + nameof(RecordViewModel.Icon)))
                                .SetBinding(AppIconView.IconColorProperty, new Binding(nameof(StartScreenItem.Result) + "." + nameof(RecordViewModel.Color))),

                            new Label() // IntakeName
                            {
                                Margin = new Thickness(8, 0),

                                FontAttributes = FontAttributes.Bold,
                                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),

                                HorizontalOptions = LayoutOptions.Start,

                                Effects =
                                {
                                    new Effects.TouchEffectWorkaround()
                                }
                            }
                                .Edit(v => v.VerticalOptions = LayoutOptions.Center)
                                .SetBinding(Label.TextProperty, new Binding(nameof(StartScreenItem.RecordName))),

                            new Label() // RecordDisplayDate
                            {
                                Margin = new Thickness(8, 0),
                                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                                HorizontalOptions = LayoutOptions.EndAndExpand,
                                HorizontalTextAlignment = TextAlignment.End,

                                Effects =
                                {
                                    new Effects.TouchEffectWorkaround()
                                }
                            }
                                .Edit(v => v.VerticalOptions = LayoutOptions.Center)
                                .SetBinding(Label.TextProperty, new Binding(nameof(StartScreenItem.Result) + "." + nameof(RecordViewModel.RecordDisplayDate))),
                        },
                    };

                    // The Grid's 8,2 padding separates rows and keeps them off the screen edge,
                    // while the Frame's 12,0 padding insets the row content from its clipped
                    // border.
                    return new ViewCell()
                    {
                        View =
                                 new Grid()
                                     {
                                         Padding = new Thickness(8, 2),
                                         Children =
                                             {
                                                 new Frame()
                                                    {                                                        
                                                         // Horizontal padding only, so the row height comes
                                                         // from the content itself.
                                                         Padding = new Thickness(12, 0),

                                                         HasShadow = false,
                                                         IsClippedToBounds = true, // Don't allow selected rows to go past the edge of the screen

                                                         Content = layout
                                                    }
                                                         .SetBinding(Interaction.TappedCommandProperty, new Binding(@"SelectItemCommand", source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(StartScreenViewModel))))
                                                         .SetBinding(Interaction.TappedCommandParameterProperty, new Binding(".")),
                                                     
                                             },
                                     }
                    };
                });
            }
            catch (Exception e)
            {
                // Swallowing the exception lets the constructor return normally, so callers never
                // see the failure. The page may be left without its components or its row
                // template.
                _logger.Fatal(e, "INITIALIZATION ERROR!");
            }
        }
    }
}
