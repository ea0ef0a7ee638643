/*
 * Builds a cascading selection row in code. Its tappable header holds an edit button that is
 * hidden when EditCommandIcon is None, an icon, a title that is bold for root rows, a chevron that
 * rotates with IsToggled, and trailing busy, count and toggle parts. Below the header come an
 * indented child list shown while IsToggled and a separator under root rows. Theme colours come
 * from ThemeResource, so the named resource keys must exist.
 */
namespace Galsanex.Views
{
	using Galsanex.Model;
	using Galsanex.Views.Behaviors;
	using Galsanex.Views.Controls;
	using Galsanex.Views.Effects;
	using Xamarin.CommunityToolkit.Converters;
	using Xamarin.CommunityToolkit.UI.Views;
	using Xamarin.Forms;
	using Xamarin.Forms.Internals;
	using Xamarin.Forms.Shapes;
	using Xamarin.Forms.Xaml;
	using Xamarin.Forms.Xaml.Internals;

	public partial class CascadingSelectionItemView : ContentView
	{
		private StackLayout ChildrenLayout;

		/// <summary>
		/// Builds the row in code. Child rows come from the template the constructor sets on ChildrenLayout.
		/// </summary>
		private void InitializeComponent()
		{
			this.SetBinding(VisualElement.IsVisibleProperty, "IsVisible");

			var isNotNullOrEmptyConverter = new IsNotNullOrEmptyConverter();
			Resources.Add("IsNotNullOrEmptyConverter", isNotNullOrEmptyConverter);

			var toggleTemplateSelector = new CascadingItemTemplateSelector();

			// The default row (select-all label and checkbox) comes from CreateItemTemplate; the layer
			// templates of the other build are not in this tree, so those items use the default too.
			toggleTemplateSelector.DefaultTemplate = CreateItemTemplate();

			Resources.Add("ToggleTemplateSelector", toggleTemplateSelector);

			var rootLayout = new StackLayout { Spacing = 0 };

			var itemLayout = new DockLayout();
			var interactionBehavior = new InteractionBehavior();
			interactionBehavior.SetBinding(InteractionBehavior.TappedCommandProperty, "ClickCommand");
			itemLayout.Behaviors.Add(interactionBehavior);

			var trailingLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
			trailingLayout.SetValue(DockLayout.DockProperty, Dock.Right);
			trailingLayout.Effects.Add(new TouchEffectWorkaround { CascadeWorkaround = false });

			var busyIndicator = new ActivityIndicator { HeightRequest = 16, VerticalOptions = LayoutOptions.Center, WidthRequest = 16 };
			busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
			busyIndicator.Effects.Add(new TouchEffectWorkaround());
			trailingLayout.Children.Add(busyIndicator);

			var recordCountLabel = new Label
			{
				FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
				HorizontalTextAlignment = TextAlignment.End,
				VerticalOptions = LayoutOptions.Center
			};
			recordCountLabel.SetBinding(VisualElement.IsVisibleProperty, "ShowRecordCount");
			recordCountLabel.SetBinding(Label.TextProperty, "RecordCount");
			recordCountLabel.SetBinding(Label.TextColorProperty, ThemeResource(recordCountLabel, Label.TextColorProperty, "LightOnSurfaceAlternateColor", "DarkOnSurfaceAlternateColor"));
			recordCountLabel.Effects.Add(new TouchEffectWorkaround());
			trailingLayout.Children.Add(recordCountLabel);

			var toggleView = new DataTemplateView { ContentTemplate = toggleTemplateSelector, HorizontalOptions = LayoutOptions.EndAndExpand };
			toggleView.SetBinding(DataTemplateView.ContentSourceProperty, ".");
			trailingLayout.Children.Add(toggleView);
			itemLayout.Children.Add(trailingLayout);

			var headerGrid = new Grid();
			headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = 24 });
			headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			headerGrid.Effects.Add(new TouchEffectWorkaround { CascadeWorkaround = false });

			var editButton = new IconButton();
			editButton.SetValue(Grid.ColumnProperty, 0);
			editButton.Margin = new Thickness(0, 3);
			editButton.SetValue(TouchButton.PaddingProperty, new Thickness(6));
			editButton.SetBinding(TouchButton.BackgroundColorProperty, ThemeResource(editButton, TouchButton.BackgroundColorProperty, "LightSurfaceColor", "DarkSurfaceColor"));
			editButton.SetBinding(TouchButton.BorderColorProperty, ThemeResource(editButton, TouchButton.BorderColorProperty, "LightSurfaceAlternateColor", "DarkSurfaceAlternateColor"));
			editButton.SetBinding(TouchButton.CommandProperty, "EditCommand");
			if (Device.RuntimePlatform == Device.Android)
			{
				editButton.CornerRadius = 16;
			}
			else if (Device.RuntimePlatform == Device.iOS)
			{
				editButton.CornerRadius = 8;
			}
			editButton.HeightRequest = 24;
			editButton.SetBinding(IconButton.IconProperty, "EditCommandIcon");
			editButton.SetBinding(IconButton.IconColorProperty, ThemeResource(editButton, IconButton.IconColorProperty, "LightIconOnSurfaceColor", "DarkIconOnSurfaceColor"));
			editButton.SetValue(IconButton.IconSizeProperty, 24d);
			editButton.SetBinding(TouchButton.IsVisibleProperty, "IsEditable");
			editButton.SetValue(TouchButton.ShowBorderProperty, true);
			if (Device.RuntimePlatform == Device.Android)
			{
				editButton.ShowShadow = true;
			}
			else if (Device.RuntimePlatform == Device.iOS)
			{
				editButton.ShowShadow = false;
			}
			editButton.VerticalOptions = LayoutOptions.Center;
			editButton.WidthRequest = 24;

			var noEditIconTrigger = new DataTrigger(typeof(IconButton)) { Binding = new Binding("EditCommandIcon"), Value = AppIcon.None };
			noEditIconTrigger.Setters.Add(new Setter { Property = TouchButton.IsVisibleProperty, Value = false });
			editButton.Triggers.Add(noEditIconTrigger);
			headerGrid.Children.Add(editButton);

			var titleLayout = new StackLayout { Orientation = StackOrientation.Horizontal, VerticalOptions = LayoutOptions.CenterAndExpand };
			titleLayout.SetValue(Grid.ColumnProperty, 1);
			titleLayout.Effects.Add(new TouchEffectWorkaround());

			var iconView = new AppIconView { InputTransparent = true };
			iconView.SetBinding(AppIconView.IconProperty, "Icon");

			var itemColorTrigger = new DataTrigger(typeof(AppIconView)) { Binding = new Binding("Color", converter: isNotNullOrEmptyConverter), Value = true };
			itemColorTrigger.Setters.Add(new Setter { Property = AppIconView.IconColorProperty, Value = new Binding("Color") });
			iconView.Triggers.Add(itemColorTrigger);

			var defaultColorTrigger = new DataTrigger(typeof(AppIconView)) { Binding = new Binding("Color", converter: isNotNullOrEmptyConverter), Value = false };
			var defaultColorSetter = new Setter { Property = AppIconView.IconColorProperty };
			defaultColorSetter.Value = ThemeResource(defaultColorSetter, AppIconView.IconColorProperty, "LightIconOnSurfaceColor", "DarkIconOnSurfaceColor");
			defaultColorTrigger.Setters.Add(defaultColorSetter);
			iconView.Triggers.Add(defaultColorTrigger);

			var rootWithoutIconTrigger = new MultiTrigger(typeof(AppIconView));
			rootWithoutIconTrigger.Conditions.Add(new BindingCondition { Binding = new Binding("Icon"), Value = AppIcon.None });
			rootWithoutIconTrigger.Conditions.Add(new BindingCondition { Binding = new Binding("IsRoot"), Value = true });
			rootWithoutIconTrigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = false });
			iconView.Triggers.Add(rootWithoutIconTrigger);
			titleLayout.Children.Add(iconView);

			var textLabel = new Label
			{
				Padding = new Thickness(0, 6),
				InputTransparent = true,
				VerticalOptions = LayoutOptions.Center,
				VerticalTextAlignment = TextAlignment.Center
			};
			textLabel.SetBinding(Label.TextProperty, "Text");

			var childTextTrigger = new DataTrigger(typeof(Label)) { Binding = new Binding("IsRoot"), Value = false };
			childTextTrigger.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.None });
			textLabel.Triggers.Add(childTextTrigger);

			var rootTextTrigger = new DataTrigger(typeof(Label)) { Binding = new Binding("IsRoot"), Value = true };
			rootTextTrigger.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
			textLabel.Triggers.Add(rootTextTrigger);
			titleLayout.Children.Add(textLabel);

			var expandIconView = new AppIconView { InputTransparent = true, Opacity = 0.8 };
			expandIconView.SetValue(AppIconView.IconProperty, AppIcon.ChevronUp);
			expandIconView.SetBinding(VisualElement.IsVisibleProperty, "IsGroup");

			var expandedTrigger = new DataTrigger(typeof(AppIconView)) { Binding = new Binding("IsToggled"), Value = true };
			expandedTrigger.Setters.Add(new Setter { Property = VisualElement.RotationProperty, Value = 0d });
			expandIconView.Triggers.Add(expandedTrigger);

			var collapsedTrigger = new DataTrigger(typeof(AppIconView)) { Binding = new Binding("IsToggled"), Value = false };
			collapsedTrigger.Setters.Add(new Setter { Property = VisualElement.RotationProperty, Value = 180d });
			expandIconView.Triggers.Add(collapsedTrigger);
			titleLayout.Children.Add(expandIconView);

			headerGrid.Children.Add(titleLayout);
			itemLayout.Children.Add(headerGrid);
			rootLayout.Children.Add(itemLayout);

			var childrenLayout = new StackLayout { Margin = new Thickness(12, 0, 0, 0), Spacing = 0 };
			ChildrenLayout = childrenLayout;
			childrenLayout.SetBinding(BindableLayout.ItemsSourceProperty, "Children");
			childrenLayout.SetBinding(VisualElement.IsVisibleProperty, "IsToggled");
			rootLayout.Children.Add(childrenLayout);

			var separator = new Xamarin.Forms.Shapes.Rectangle { HeightRequest = 1, HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.End };
			separator.SetBinding(Shape.FillProperty, ThemeResource(separator, Shape.FillProperty, "LightSurfaceDarkener", "DarkSurfaceDarkener"));
			separator.SetBinding(VisualElement.IsVisibleProperty, "IsRoot");
			rootLayout.Children.Add(separator);

			Content = rootLayout;
		}

		/// <summary>
		/// Resolves both colours from Application.Current.Resources right away, so
		/// Application.Current must exist and both keys must be present, or the indexer throws.
		/// </summary>
		private static BindingBase ThemeResource(object target, BindableProperty property, string lightKey, string darkKey)
		{
			var serviceProvider = new XamlServiceProvider();
			// ProvideValue reads the target object and property from this provider.
			serviceProvider.Add(typeof(IProvideValueTarget), new SimpleValueTargetProvider(new[] { target }, property, null));
			var themeBinding = new AppThemeBindingExtension
			{
				Light = Application.Current.Resources[lightKey],
				Dark = Application.Current.Resources[darkKey]
			};
			// Returns a binding whose value follows the app theme between the two colours resolved
			// above.
			return ((IMarkupExtension<BindingBase>)themeBinding).ProvideValue(serviceProvider);
		}
	}
}
