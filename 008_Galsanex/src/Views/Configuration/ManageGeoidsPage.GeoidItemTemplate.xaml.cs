/*
 * Builds, in code, the list cell that shows one geoid entry: the name on the left, the latitude
 * and longitude ranges stacked in the middle, and the file size on the right, with a horizontal
 * separator underneath. Every value is bound by property name, so each list item used as binding
 * context needs GeoidInfo's Name, range and FileSize properties. Coordinates are shown with two
 * decimals, and the size passes through a converter found in the resources.
 */
using Galsanex.Data.Geoids;
using Galsanex.Views.Controls;
using Xamarin.Forms;

namespace Galsanex.Views.Configuration
{
    /// <summary>
    /// The page responsible for managing the list of geoid files.
    /// </summary>
    public partial class ManageGeoidsPage : ContentPage
    {
        /// <summary>
        /// Loads the data template responsible for displaying a geoid entry.
        /// </summary>
        /// <returns>The geoid data template.</returns>
        private object LoadDataTemplate()
        {
            // Name
            var nameLabel = new Label { VerticalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.TailTruncation, FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) };
            // Spanning both equal-height rows keeps the name vertically centred across the whole
            // cell, and tail truncation stops a long name from pushing into the fixed middle
            // column.
            nameLabel.SetBinding(Label.TextProperty, new Binding(nameof(GeoidInfo.Name)));
            Grid.SetRow(nameLabel, 0);
            Grid.SetRowSpan(nameLabel, 2);
            Grid.SetColumn(nameLabel, 0);

            // Lat Min/Max
            var latitudeMinSpan = new Span { FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Span)) };
            // F2 gives two fixed decimals using the current culture, so 12.3456 shows as "12.35"
            // and -7 as "-7.00".
            latitudeMinSpan.SetBinding(Span.TextProperty, new Binding(nameof(GeoidInfo.LatitudeMin), stringFormat: "{0:F2}"));
            var latitudeMaxSpan = new Span { FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Span)) };
            latitudeMaxSpan.SetBinding(Span.TextProperty, new Binding(nameof(GeoidInfo.LatitudeMax), stringFormat: "{0:F2}"));

            // Fixed text spans and bound spans are joined into one line that reads, for example,
            // "Lat: -10.00 to 45.50".
            var latitudeLabel = new Label
            {
                VerticalTextAlignment = TextAlignment.Center,

                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                FormattedText = new FormattedString { Spans = { new Span { Text = "Lat: ", FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Span)) }, latitudeMinSpan, new Span { Text = " to ", FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Span)) }, latitudeMaxSpan } }
            };
            // Latitude takes the top row and longitude the bottom row of the middle column.
            Grid.SetRow(latitudeLabel, 0);
            Grid.SetColumn(latitudeLabel, 1);

            // Lon Min/Max
            var longitudeMinSpan = new Span { FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Span)) };
            longitudeMinSpan.SetBinding(Span.TextProperty, new Binding(nameof(GeoidInfo.LongitudeMin), stringFormat: "{0:F2}"));
            var longitudeMaxSpan = new Span { FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Span)) };
            longitudeMaxSpan.SetBinding(Span.TextProperty, new Binding(nameof(GeoidInfo.LongitudeMax), stringFormat: "{0:F2}"));

            var longitudeLabel = new Label
            {
                VerticalTextAlignment = TextAlignment.Center,

                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                FormattedText = new FormattedString { Spans = { new Span { Text = "Lon: ", FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Span)) }, longitudeMinSpan, new Span { Text = " to ", FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Span)) }, longitudeMaxSpan } }
            };
            Grid.SetRow(longitudeLabel, 1);
            Grid.SetColumn(longitudeLabel, 1);

            // Size
            object fileSizeConverter;
            // The page's own resources are searched first, and the application's only if the page
            // lacks the key and an application exists.
            if (!Resources.TryGetValue("BytesToReadableFileSizeConverter", out fileSizeConverter) && Application.Current != null)
                Application.Current.Resources.TryGetValue("BytesToReadableFileSizeConverter", out fileSizeConverter);

            var sizeLabel = new Label { VerticalTextAlignment = TextAlignment.Center, FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)) };
            // If neither lookup finds the key, or the value is not an IValueConverter, the
            // converter is null and the raw byte count is shown instead.
            sizeLabel.SetBinding(Label.TextProperty, new Binding(nameof(GeoidInfo.FileSize), converter: fileSizeConverter as IValueConverter));
            Grid.SetRow(sizeLabel, 0);
            // Like the name, the size spans both rows so it is centred beside the two coordinate
            // lines.
            Grid.SetRowSpan(sizeLabel, 2);
            Grid.SetColumn(sizeLabel, 2);

            // The grid and separator are stacked with zero padding and spacing so the separator
            // sits directly under the grid's own padding.
            return new OrangeHighlightViewCell
            {
                View = new StackLayout
                {
                    Padding = new Thickness(0),
                    Spacing = 0,

                    Children =
                    {
                        // Row 1 - Content
                        new Grid
                        {
                            // The name column gets whatever width remains: with a 400-unit cell,
                            // 48 units of side padding, the fixed 160 and 50 columns and two
                            // 8-unit gaps, the name has 126 units.
                            RowDefinitions = { new RowDefinition { Height = GridLength.Star }, new RowDefinition { Height = GridLength.Star } },
                            ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = new GridLength(160) }, new ColumnDefinition { Width = new GridLength(50) } },

                            RowSpacing = 0,
                            ColumnSpacing = 8,

                            Padding = new Thickness(24, 12, 24, 12),

                            Children =
                            {
                                nameLabel,
                                latitudeLabel,
                                longitudeLabel,
                                sizeLabel
                            }
                        },

                        // Separator
                        new SeparatorView { Orientation = SeparatorOrientation.Horizontal }
                    }
                }
            };
        }
    }
}
