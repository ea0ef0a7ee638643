/*
 * Builds, in code, the view trees that the two template methods return as data template content: a
 * card for a related-record item and a small label for each value inside it.
 * LoadRelatedDataTemplate nests a header, a display value, a wrapping list of values and delete
 * and add buttons in a frame, binding each to properties of the item by name. The wrapping list
 * creates its items from LoadRecordDataTemplate. Theme-dependent colors come from ThemeBinding,
 * which runs AppThemeBindingExtension outside XAML through the ThemeValueTarget service provider.
 * Resources are looked up by FindResource, first in the view and then in the application.
 */
using System;
using Galsanex.Model;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.Views.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
    public partial class RecordDetailsView : ContentView
    {
        /// <summary>
        /// One value of a related record: its display value.
        /// </summary>
        private object LoadRecordDataTemplate()
        {
            var valueLabel = new Label { Margin = new Thickness(6, 0), FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) };
            // The path comes from ITraitDataRenderer, so each item shown by this template is
            // expected to expose DisplayValue.
            valueLabel.SetBinding(Label.TextProperty, nameof(ITraitDataRenderer.DisplayValue));
            return valueLabel;
        }

        /// <summary>
        /// Returns the card for one related-record item; every binding here resolves against that
        /// item, so its property names must match the item's type.
        /// </summary>
        private object LoadRelatedDataTemplate()
        {
            // The base setter gives the normal surface color, and the trigger replaces it with the
            // alternate surface color while IsDialog matches "True".
            var frameStyle = new Style(typeof(Frame));
            var dialogTrigger = new DataTrigger(typeof(Frame))
            {
                Binding = new Binding("IsDialog"),
                Value = "True"
            };
            dialogTrigger.Setters.Add(new Setter
            {
                Property = VisualElement.BackgroundColorProperty,
                Value = ThemeBinding(VisualElement.BackgroundColorProperty, "LightSurfaceAlternateColor", "DarkSurfaceAlternateColor")
            });
            frameStyle.Triggers.Add(dialogTrigger);
            frameStyle.Setters.Add(new Setter
            {
                Property = VisualElement.BackgroundColorProperty,
                Value = ThemeBinding(VisualElement.BackgroundColorProperty, "LightSurfaceColor", "DarkSurfaceColor")
            });

            var groupIcon = new AppIconView
            {
                HeightRequest = 14,
                VerticalOptions = LayoutOptions.Center
            };
            groupIcon.SetBinding(AppIconView.IconProperty, "Icon");
            groupIcon.SetBinding(AppIconView.IconColorProperty, "Color");

            var groupNameLabel = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalOptions = LayoutOptions.Center
            };
            groupNameLabel.SetBinding(Label.TextProperty, "GroupName");
            groupNameLabel.SetBinding(Label.TextColorProperty, "Color");

            var detailsIcon = new AppIconView
            {
                HeightRequest = 15,
                HorizontalOptions = LayoutOptions.End,
                Opacity = 0.5,
                VerticalOptions = LayoutOptions.Center
            };
            detailsIcon.SetValue(AppIconView.IconProperty, AppIcon.ChevronRight);
            detailsIcon.SetBinding(AppIconView.IconColorProperty, "Color");
            // InverseBool shows the chevron only while ShowAddButton is false, so the chevron and
            // the add button are never visible together.
            detailsIcon.SetBinding(VisualElement.IsVisibleProperty,
                new Binding("ShowAddButton", converter: (IValueConverter)FindResource("InverseBool")));

            var headerLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.Start,
                Orientation = StackOrientation.Horizontal
            };
            headerLayout.Children.Add(groupIcon);
            headerLayout.Children.Add(groupNameLabel);
            headerLayout.Children.Add(detailsIcon);

            var displayValueLabel = new Label
            {
                Margin = new Thickness(6, 0),
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                VerticalOptions = LayoutOptions.Center
            };
            displayValueLabel.SetBinding(VisualElement.IsVisibleProperty, "ShowDisplayValue");
            displayValueLabel.SetBinding(Label.TextProperty, "DisplayValue");

            // Row direction with wrapping lets value labels flow left to right and continue on new
            // lines instead of stretching the card.
            var recordDataLayout = new FlexLayout
            {
                AlignContent = FlexAlignContent.Start,
                AlignItems = FlexAlignItems.Start,
                Direction = FlexDirection.Row,
                HorizontalOptions = LayoutOptions.Start,
                JustifyContent = FlexJustify.Start,
                VerticalOptions = LayoutOptions.Start,
                Wrap = FlexWrap.Wrap
            };
            recordDataLayout.SetBinding(BindableLayout.ItemsSourceProperty, "RecordData");
            recordDataLayout.SetBinding(VisualElement.IsVisibleProperty, "ShowRecordData");
            // The DataTemplate calls LoadRecordDataTemplate once for each element of RecordData,
            // so every value gets its own label.
            BindableLayout.SetItemTemplate(recordDataLayout, new DataTemplate(LoadRecordDataTemplate));

            var recordDataStack = new StackLayout
            {
                VerticalOptions = LayoutOptions.Start
            };
            recordDataStack.Children.Add(recordDataLayout);

            var recordDataScroll = new ScrollView
            {
                VerticalOptions = LayoutOptions.Start,
                Content = recordDataStack
            };

            // The details ignore input themselves, so a tap on the text or values does not stop at
            // these elements.
            var detailsLayout = new StackLayout
            {
                Margin = new Thickness(16),
                InputTransparent = true
            };
            detailsLayout.Children.Add(headerLayout);
            detailsLayout.Children.Add(displayValueLabel);
            detailsLayout.Children.Add(recordDataScroll);

            // Placed in the top end corner and shifted 6 units right and 6 up toward the frame
            // edge; it shows only while CanDelete is true.
            var deleteButton = new IconButton
            {
                HorizontalOptions = LayoutOptions.End,
                TranslationX = 6,
                TranslationY = -6,
                VerticalOptions = LayoutOptions.Start
            };
            deleteButton.SetValue(TouchButton.BackgroundColorProperty, Color.Transparent);
            deleteButton.SetBinding(TouchButton.CommandProperty, "DeleteCommand");
            deleteButton.SetValue(IconButton.IconProperty, AppIcon.Close);
            deleteButton.SetBinding(IconButton.IconColorProperty, "Color");
            deleteButton.SetBinding(TouchButton.IsVisibleProperty, "CanDelete");
            deleteButton.SetValue(TouchButton.ShowBorderProperty, false);

            // The negative bottom margin and tall vertical padding enlarge the touch area without
            // making the card taller.
            var addButton = new IconButton
            {
                Margin = new Thickness(-2, 0, 4, -16),
                IconColor = (Color)FindResource("PrimaryColor"),
                VerticalOptions = LayoutOptions.Center
            };
            addButton.SetValue(TouchButton.PaddingProperty, new Thickness(8, 16));
            addButton.SetValue(TouchButton.BackgroundColorProperty, Color.Transparent);
            addButton.SetBinding(TouchButton.CommandProperty, "AddRelationshipCommand");
            addButton.SetBinding(IconButton.IconProperty, "AddButtonIcon");
            addButton.SetValue(IconButton.IconSizeProperty, 26d);
            addButton.SetBinding(TouchButton.IsVisibleProperty, "ShowAddButton");
            addButton.SetValue(TouchButton.ShowBorderProperty, false);
            // Moves the add button into the 50-wide second column that the grid trigger below
            // creates under the same ShowAddButton condition.
            var addButtonColumnTrigger = new DataTrigger(typeof(IconButton))
            {
                Binding = new Binding("ShowAddButton"),
                Value = "True"
            };
            addButtonColumnTrigger.Setters.Add(new Setter
            {
                Property = Grid.ColumnProperty,
                Value = 1
            });
            addButton.Triggers.Add(addButtonColumnTrigger);

            // The grid ignores input itself, but with CascadeInputTransparent false its children,
            // the delete and add buttons, still receive taps.
            var contentGrid = new Grid
            {
                Margin = new Thickness(0),
                ColumnSpacing = 0,
                InputTransparent = true,
                CascadeInputTransparent = false
            };
            // Only while ShowAddButton matches "True" does the grid get a star column plus a
            // 50-unit column; otherwise it has no column definitions and all three children share
            // one cell.
            var addButtonTrigger = new DataTrigger(typeof(Grid))
            {
                Binding = new Binding("ShowAddButton"),
                Value = "True"
            };
            addButtonTrigger.Setters.Add(new Setter
            {
                Property = Grid.ColumnDefinitionsProperty,
                Value = new ColumnDefinitionCollection
                {
                    new ColumnDefinition(),
                    new ColumnDefinition { Width = new GridLength(50) }
                }
            });
            contentGrid.Triggers.Add(addButtonTrigger);
            contentGrid.Children.Add(detailsLayout);
            contentGrid.Children.Add(deleteButton);
            contentGrid.Children.Add(addButton);

            // The style set here supplies the background color, including the dialog override, and
            // the card is never narrower than a 150 request.
            var frame = new Frame
            {
                Padding = new Thickness(0),
                CornerRadius = 6,
                MinimumWidthRequest = 150,
                Style = frameStyle,
                Content = contentGrid
            };
            // A tap on the card runs the item's ViewDetailsCommand through the attached
            // Interaction property.
            frame.SetBinding(Interaction.TappedCommandProperty, "ViewDetailsCommand");
            // The border uses the same theme keys as the non-dialog background, so in normal mode
            // the border blends with the surface.
            frame.SetBinding(Frame.BorderColorProperty,
                ThemeBinding(Frame.BorderColorProperty, "LightSurfaceColor", "DarkSurfaceColor"));
            frame.SetBinding(VisualElement.IsVisibleProperty, "IsVisible");

            // The padding of 3 on each side leaves a gap of 6 between neighbouring cards.
            var rootGrid = new Grid
            {
                Padding = new Thickness(3)
            };
            rootGrid.Children.Add(frame);
            return rootGrid;
        }

        /// <summary>
        /// The view's own dictionary wins over the application's, so a key defined in both resolves
        /// to the view's value.
        /// </summary>
        private object FindResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            // There is no further fallback; a key found in neither dictionary is left to the
            // application dictionary's indexer.
            return Application.Current.Resources[key];
        }

        /// <summary>
        /// Both colors are resolved once, when the template is built, and the extension then picks
        /// the light or dark value by app theme.
        /// </summary>
        private BindingBase ThemeBinding(BindableProperty property, string lightKey, string darkKey)
        {
            var themeBinding = new AppThemeBindingExtension
            {
                Light = FindResource(lightKey),
                Dark = FindResource(darkKey)
            };
            // ProvideValue needs an IProvideValueTarget that names the target property, which is
            // what ThemeValueTarget supplies here.
            return ((IMarkupExtension<BindingBase>)themeBinding).ProvideValue(new ThemeValueTarget(property));
        }

        /// <summary>
        /// Minimal service provider: it answers only IProvideValueTarget requests, with itself, and
        /// returns null for every other service type.
        /// </summary>
        private sealed class ThemeValueTarget : IServiceProvider, IProvideValueTarget
        {
            public ThemeValueTarget(BindableProperty property)
            {
                TargetProperty = property;
            }

            /// <summary>
            /// No element exists when the binding is created, so only the property is reported and
            /// the target object stays null.
            /// </summary>
            public object TargetObject => null;

            public object TargetProperty { get; }

            public object GetService(Type serviceType)
            {
                return serviceType == typeof(IProvideValueTarget) ? this : null;
            }
        }
    }
}
