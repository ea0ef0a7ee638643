/*
 * Holds the code-side helpers of the record details view: typed lookup of application resources,
 * and the item templates for trait values and attachments. The three public layout properties are
 * assigned while InitializeComponent builds the tree, so they are null until it has run.
 */
using Galsanex.Diagnostics;
using Xamarin.Forms;
using Galsanex.Properties;
using Galsanex.Storage;
using Galsanex.ViewModel;
using Galsanex.Model;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.TraitDataValues.Renderers;
using Galsanex.ViewModel.Map;
using Galsanex.Views.Controls;
using Galsanex.Views.Converters;
using Galsanex.Views.Effects;
using Xamarin.CommunityToolkit.Converters;
using Xamarin.CommunityToolkit.UI.Views;

namespace Galsanex.Views
{
    public partial class RecordDetailsView : ContentView
    {
        /// <summary>
        /// Exposed so other code of the view can reach the built layouts; each is assigned exactly
        /// once, in InitializeComponent.
        /// </summary>
        public ScrollView ScrollView { get; set; }
        public StackLayout MainStack { get; set; }
        public FlexLayout TraitDataFlex { get; set; }

        /// <summary>
        /// Builds the whole visual tree in code; the bindings resolve against whatever
        /// BindingContext the host sets, including IsDialog.
        /// </summary>
        private void InitializeComponent()
        {
            Resources.Add("InvertedBoolConverter", new InvertedBoolConverter());
            Resources.Add("FileExtensionToAppIconConverter", new FileExtensionToAppIconConverter());
            var relatedDataTemplate = new DataTemplate(LoadRelatedDataTemplate);
            Resources.Add("RelatedDataTemplate", relatedDataTemplate);

            var scrollViewStyle = new Style(typeof(ScrollView))
            {
                Setters =
                {
                    new Setter { Property = Xamarin.Forms.Layout.PaddingProperty, Value = new Thickness(0, 0, 0, 70) }
                },
                Triggers =
                {
                    new DataTrigger(typeof(ScrollView))
                    {
                        Binding = new Binding("IsDialog"),
                        Value = true,
                        Setters =
                        {
                            new Setter { Property = Xamarin.Forms.Layout.PaddingProperty, Value = new Thickness(0) }
                        }
                    }
                }
            };

            ScrollView = new ScrollView { Style = scrollViewStyle };
            MainStack = new StackLayout();

            // Record card
            var frameStyle = new Style(typeof(Frame))
            {
                Setters =
                {
                    new Setter { Property = Xamarin.Forms.Layout.PaddingProperty, Value = new Thickness(16) },
                    new Setter
                    {
                        Property = View.MarginProperty,
                        Value = Device.Idiom == TargetIdiom.Tablet
                            ? new Thickness(20, 6)
                            : Device.Idiom == TargetIdiom.Phone ? new Thickness(6) : new Thickness()
                    },
                    new Setter { Property = Frame.CornerRadiusProperty, Value = 16f }
                },
                Triggers =
                {
                    new DataTrigger(typeof(Frame))
                    {
                        Binding = new Binding("IsDialog"),
                        Value = true,
                        Setters =
                        {
                            new Setter { Property = Xamarin.Forms.Layout.PaddingProperty, Value = new Thickness(20, 4, 20, 8) },
                            new Setter { Property = View.MarginProperty, Value = new Thickness(0) },
                            new Setter { Property = Frame.CornerRadiusProperty, Value = 2f }
                        }
                    }
                }
            };
            var recordFrame = new Frame { HasShadow = false, Style = frameStyle };

            var recordGrid = new Grid
            {
                RowSpacing = 0,
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition()
                }
            };

            var headerStack = new StackLayout
            {
                Padding = new Thickness(0, 8, 0, 4),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal
            };
            headerStack.SetBinding(Interaction.TappedCommandProperty, "ViewCommand");

            var formIcon = new AppIconView
            {
                InputTransparent = true,
                VerticalOptions = LayoutOptions.Center
            };
            formIcon.SetBinding(AppIconView.IconProperty, "Icon");
            formIcon.SetBinding(AppIconView.IconColorProperty, "ContextRecord.Color");
            formIcon.SetValue(AppIconView.IconSizeProperty, 14d);
            headerStack.Children.Add(formIcon);

            var formNameLabel = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                InputTransparent = true,
                VerticalOptions = LayoutOptions.Center
            };
            formNameLabel.SetBinding(Label.TextProperty, "ContextRecord.FormName");
            formNameLabel.SetBinding(Label.TextColorProperty, "ContextRecord.Color");
            headerStack.Children.Add(formNameLabel);

            var openIcon = new AppIconView
            {
                InputTransparent = true,
                Opacity = 0.85,
                VerticalOptions = LayoutOptions.Center
            };
            openIcon.SetValue(AppIconView.IconProperty, AppIcon.OpenInNew);
            openIcon.SetOnAppTheme(AppIconView.IconColorProperty,
                StaticResource<Color>("LightOnSurfaceAlternateColor"),
                StaticResource<Color>("DarkOnSurfaceAlternateColor"));
            openIcon.SetValue(AppIconView.IconSizeProperty, 14d);
            openIcon.SetBinding(VisualElement.IsVisibleProperty, "IsDialog");
            headerStack.Children.Add(openIcon);

            var datesStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Spacing = 0,
                VerticalOptions = LayoutOptions.Center
            };
            datesStack.Effects.Add(new TouchEffectWorkaround());

            var createdStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.End,
                Orientation = StackOrientation.Horizontal
            };
            createdStack.Children.Add(new Label { FontSize = 11, Text = "Created:" });
            var createdLabel = new Label
            {
                FontSize = 12,
                HorizontalOptions = LayoutOptions.End,
                HorizontalTextAlignment = TextAlignment.End,
                VerticalOptions = LayoutOptions.Center
            };
            createdLabel.SetBinding(Label.TextProperty, "ContextRecord.DisplayCreated");
            createdStack.Children.Add(createdLabel);
            datesStack.Children.Add(createdStack);

            var updatedStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.End,
                Orientation = StackOrientation.Horizontal
            };
            updatedStack.SetBinding(VisualElement.IsVisibleProperty, "ContextRecord.IsUpdatedDifferentFromCreated");
            updatedStack.Children.Add(new Label { FontSize = 11, Text = "Updated:" });
            var updatedLabel = new Label
            {
                FontSize = 12,
                HorizontalOptions = LayoutOptions.End,
                HorizontalTextAlignment = TextAlignment.End,
                VerticalOptions = LayoutOptions.Center
            };
            updatedLabel.SetBinding(Label.TextProperty, "ContextRecord.DisplayUpdated");
            updatedStack.Children.Add(updatedLabel);
            datesStack.Children.Add(updatedStack);

            headerStack.Children.Add(datesStack);
            recordGrid.Children.Add(headerStack);

            TraitDataFlex = new FlexLayout
            {
                AlignContent = FlexAlignContent.Start,
                AlignItems = FlexAlignItems.Start,
                Direction = FlexDirection.Row,
                HorizontalOptions = LayoutOptions.Start,
                JustifyContent = FlexJustify.Start,
                Wrap = FlexWrap.Wrap
            };
            Grid.SetRow(TraitDataFlex, 1);
            TraitDataFlex.SetBinding(BindableLayout.ItemsSourceProperty, "TraitData");
            BindableLayout.SetItemTemplate(TraitDataFlex, new DataTemplate(LoadTraitDataTemplate));
            recordGrid.Children.Add(TraitDataFlex);

            recordFrame.Content = recordGrid;
            MainStack.Children.Add(recordFrame);

            // Navigation to the nearest geometry
            var nullFalseConverter = StaticResource<IValueConverter>("NullFalse");

            var navigateStack = new StackLayout
            {
                Margin = new Thickness(26, 6),
                Orientation = StackOrientation.Horizontal
            };
            navigateStack.SetBinding(VisualElement.IsVisibleProperty,
                new Binding("GeoTraitsMapViewModel", converter: nullFalseConverter));

            var navigateButton = new IconButton
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start
            };
            navigateButton.SetOnAppTheme(TouchButton.BackgroundColorProperty,
                StaticResource<Color>("LightEntryBackgroundColor"),
                StaticResource<Color>("DarkEntryBackgroundColor"));
            navigateButton.SetOnAppTheme(TouchButton.BorderColorProperty,
                StaticResource<Color>("LightEntryBorderColor"),
                StaticResource<Color>("DarkEntryBorderColor"));
            navigateButton.SetBinding(TouchButton.CommandProperty, "GeoTraitsMapViewModel.NavigateCommand");
            navigateButton.SetValue(IconButton.IconProperty, AppIcon.Navigation);
            navigateButton.IconColor = StaticResource<Color>("SecondaryColor");
            navigateButton.SetValue(LabelButton.LabelTextProperty, "Navigate");
            navigateButton.LabelTextColor = StaticResource<Color>("SecondaryColor");
            navigateButton.SetValue(TouchButton.ShowBorderProperty, true);
            navigateButton.ShowShadow = Device.RuntimePlatform == Device.Android;
            navigateStack.Children.Add(navigateButton);

            var nearestGeometryLabel = new Label
            {
                Margin = new Thickness(10, 0),
                FontSize = 13,
                VerticalOptions = LayoutOptions.Center
            };
            nearestGeometryLabel.SetBinding(VisualElement.IsVisibleProperty,
                new Binding("GeoTraitsMapViewModel.CurrentLocation", converter: nullFalseConverter));
            nearestGeometryLabel.SetOnAppTheme(Label.TextColorProperty,
                StaticResource<Color>("LightOnSurfaceAlternateColor"),
                StaticResource<Color>("DarkOnSurfaceAlternateColor"));
            nearestGeometryLabel.SetBinding(Label.TextProperty, new MultiBinding
            {
                StringFormat = "{0}\n{1} {2}\n{3}",
                Bindings =
                {
                    new Binding("GeoTraitsMapViewModel.NearestGeometry.GeospatialTraitData.ScreenGeometry.DistanceAway"),
                    new Binding("GeoTraitsMapViewModel.NearestGeometry.GeospatialTraitData.ScreenGeometry.Bearing"),
                    new Binding("GeoTraitsMapViewModel.NearestGeometry.GeospatialTraitData.ScreenGeometry.BearingName"),
                    new Binding("GeoTraitsMapViewModel.NearestGeometry.GeospatialTraitData.ScreenGeometry.EheInfo.Text")
                }
            });
            navigateStack.Children.Add(nearestGeometryLabel);
            MainStack.Children.Add(navigateStack);

            // Related data
            var relatedDataStack = new StackLayout
            {
                Margin = new Thickness(12, 0, 12, 12),
                Spacing = 0
            };
            relatedDataStack.SetBinding(VisualElement.IsVisibleProperty, "HasRelatedData");
            BindableLayout.SetItemTemplate(relatedDataStack, relatedDataTemplate);
            relatedDataStack.SetBinding(BindableLayout.ItemsSourceProperty, "RelatedData");
            MainStack.Children.Add(relatedDataStack);

            // Attachments
            var attachmentsGrid = new Grid
            {
                RowSpacing = 0,
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition()
                }
            };
            attachmentsGrid.SetBinding(VisualElement.IsVisibleProperty, "HasAttachments");
            attachmentsGrid.Children.Add(new Label
            {
                Margin = new Thickness(20, 0, 0, 0),
                FontSize = 12,
                HorizontalTextAlignment = TextAlignment.Start,
                Text = "Attachments",
                VerticalOptions = LayoutOptions.Center
            });

            var attachmentsScroll = new ScrollView
            {
                Padding = new Thickness(20, 6, 20, 12),
                Orientation = ScrollOrientation.Horizontal,
                VerticalScrollBarVisibility = ScrollBarVisibility.Never
            };
            Grid.SetRow(attachmentsScroll, 1);

            var attachmentsStack = new StackLayout
            {
                Padding = new Thickness(4),
                HorizontalOptions = LayoutOptions.Start,
                Orientation = StackOrientation.Horizontal
            };
            attachmentsStack.SetBinding(BindableLayout.ItemsSourceProperty, "Attachments");
            BindableLayout.SetItemTemplate(attachmentsStack, new DataTemplate(LoadAttachmentTemplate));
            attachmentsScroll.Content = attachmentsStack;
            attachmentsGrid.Children.Add(attachmentsScroll);
            MainStack.Children.Add(attachmentsGrid);

            // Linked records
            var linkedRecordsGrid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 40),
                RowSpacing = 2,
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition()
                }
            };
            linkedRecordsGrid.SetBinding(VisualElement.IsVisibleProperty, "HasLinkableRecords");
            linkedRecordsGrid.Children.Add(new Label
            {
                Margin = new Thickness(20, 0, 0, 0),
                FontSize = 12,
                HorizontalOptions = LayoutOptions.Start,
                Text = "Linked Records"
            });

            var linkedRecordsUniformGrid = new UniformGrid { Margin = new Thickness(20, 0) };
            Grid.SetRow(linkedRecordsUniformGrid, 1);
            BindableLayout.SetItemTemplate(linkedRecordsUniformGrid, relatedDataTemplate);
            linkedRecordsUniformGrid.SetBinding(BindableLayout.ItemsSourceProperty, "LinkableRecords");
            linkedRecordsGrid.Children.Add(linkedRecordsUniformGrid);
            MainStack.Children.Add(linkedRecordsGrid);

            ScrollView.Content = MainStack;
            Content = ScrollView;
        }

        /// <summary>
        /// Yields default(T) when there is no current application, the key is missing, or the value
        /// is another type, so missing colours become default Color.
        /// </summary>
        private static T StaticResource<T>(string key)
        {
            // A key that maps to null also yields default, because a null value never matches the
            // type pattern.
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var value) && value is T typed)
            {
                return typed;
            }
            return default(T);
        }

        /// <summary>
        /// One value of the record: the field's name above its display value.
        /// </summary>
        private object LoadTraitDataTemplate()
        {
            var nameLabel = new Label { FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)), Opacity = 0.7 };
            // Binding paths come from ITraitDataRenderer members via nameof, so each TraitData
            // item must expose TraitName and DisplayValue.
            nameLabel.SetBinding(Label.TextProperty, nameof(ITraitDataRenderer.TraitName));
            // The value is cut at the end after two lines so one long value cannot stretch its
            // flex cell.
            var valueLabel = new Label { LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 2 };
            valueLabel.SetBinding(Label.TextProperty, nameof(ITraitDataRenderer.DisplayValue));
            // Spacing between values comes from this margin, since the wrapping FlexLayout has no
            // spacing setting.
            return new StackLayout { Margin = new Thickness(0, 0, 12, 6), Spacing = 0, Children = { nameLabel, valueLabel } };
        }

        /// <summary>
        /// One attachment of the record, drawn by the attachment tile.
        /// </summary>
        private object LoadAttachmentTemplate()
        {
            // Each attachment gets a new AttachmentTileTemplate, with this view as its only parent
            // value.
            return new AttachmentTileTemplate { parentValues = new object[] { this } }.LoadDataTemplate();
        }
	}
}
