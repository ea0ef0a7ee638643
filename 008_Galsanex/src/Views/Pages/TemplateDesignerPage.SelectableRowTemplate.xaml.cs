/*
 * Builds, in code, one row of a selectable hierarchical list: a stack whose background follows the
 * bound IsSelected flag, a header with an indented branch arrow, item icon, title and delete
 * button, and below it a list of related record types. Resources are looked up first in the
 * elements held in parentValues, then in the application dictionary. The nested item template's
 * loader gets a longer lookup chain, with this row's own elements placed in front.
 */
using System;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Views.Behaviors;
using Galsanex.Views.Controls;
using Galsanex.Views.Effects;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages;

public partial class TemplateDesignerPage : ContentPage
{
	private sealed partial class qi
	{
		internal sealed partial class qj
		{
			/// <summary>
			/// Each call returns a new element tree, so rows never share controls.
			/// </summary>
			internal object LoadDataTemplate()
			{
				var layout = new StackLayout();

				// The two IsSelected triggers together decide the background: selected rows get
				// the theme's secondary surface colour, unselected rows go transparent.
				var selectedTrigger = new DataTrigger(typeof(StackLayout))
				{
					Binding = new Binding("IsSelected"),
					Value = "True"
				};
				var selectedSetter = new Setter { Property = VisualElement.BackgroundColorProperty };
				// Wrapped in a theme binding so the selected colour follows light or dark mode at
				// runtime.
				selectedSetter.Value = ThemeBinding(selectedSetter, FindResource("LightSurfaceSecondaryColor"), FindResource("DarkSurfaceSecondaryColor"));
				selectedTrigger.Setters.Add(selectedSetter);
				layout.Triggers.Add(selectedTrigger);

				var unselectedTrigger = new DataTrigger(typeof(StackLayout))
				{
					Binding = new Binding("IsSelected"),
					Value = "False"
				};
				unselectedTrigger.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Transparent });
				layout.Triggers.Add(unselectedTrigger);

				var interaction = new InteractionBehavior();
				interaction.SetBinding(InteractionBehavior.TappedCommandProperty, "SelectCommand");
				layout.Behaviors.Add(interaction);

				var header = new StackLayout { Orientation = StackOrientation.Horizontal };
				// DepthToPadding turns Index into padding, so deeper rows are indented further;
				// the related-types list uses the same binding to line up with its header.
				header.SetBinding(Layout.PaddingProperty, new Binding("Index", converter: (IValueConverter)FindResource("DepthToPadding")));
				header.Effects.Add(new TouchEffectWorkaround { CascadeWorkaround = false });

				var branchIcon = new AppIconView();
				branchIcon.SetValue(AppIconView.IconProperty, AppIcon.SubdirectoryArrowRight);
				branchIcon.SetOnAppTheme(AppIconView.IconColorProperty, FindResource("DarkOnSurfaceAlternateColor"), FindResource("LightOnSurfaceAlternateColor"));
				// The branch arrow is hidden on the first row through the InverseBool converter.
				branchIcon.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsFirst", converter: (IValueConverter)FindResource("InverseBool")));
				branchIcon.Effects.Add(new TouchEffectWorkaround());
				header.Children.Add(branchIcon);

				var itemIcon = new AppIconView();
				itemIcon.SetBinding(AppIconView.IconProperty, "Icon");
				itemIcon.SetBinding(AppIconView.IconColorProperty, "Color");
				itemIcon.VerticalOptions = LayoutOptions.Center;
				itemIcon.Effects.Add(new TouchEffectWorkaround());
				header.Children.Add(itemIcon);

				var title = new Label();
				title.SetBinding(Label.TextProperty, "Text");
				title.VerticalTextAlignment = TextAlignment.Center;
				title.Margin = new Thickness(0.0, 6.0);
				title.Effects.Add(new TouchEffectWorkaround());
				header.Children.Add(title);

				var deleteButton = new IconButton();
				deleteButton.SetValue(IconButton.IconProperty, AppIcon.Delete);
				deleteButton.SetBinding(TouchButton.CommandProperty, "DeleteCommand");
				deleteButton.SetOnAppTheme(IconButton.IconColorProperty, FindResource("DarkOnSurfaceAlternateColor"), FindResource("LightOnSurfaceAlternateColor"));
				// The delete button shows only on the row whose IsLast is true.
				deleteButton.SetBinding(TouchButton.IsVisibleProperty, "IsLast");
				deleteButton.SetValue(TouchButton.CornerRadiusProperty, 19.0);
				deleteButton.SetValue(View.MarginProperty, new Thickness(12.0, 0.0));
				deleteButton.SetValue(VisualElement.HeightRequestProperty, 38.0);
				deleteButton.SetValue(VisualElement.WidthRequestProperty, 38.0);
				deleteButton.SetValue(TouchButton.ShowBorderProperty, false);
				deleteButton.SetValue(TouchButton.PaddingProperty, new Thickness(8.0));
				header.Children.Add(deleteButton);

				layout.Children.Add(header);

				var relatedTypes = new StackLayout();
				// Like the delete button, the related-types list shows only on the last row.
				relatedTypes.SetBinding(VisualElement.IsVisibleProperty, "IsLast");
				relatedTypes.SetBinding(BindableLayout.ItemsSourceProperty, "RelatedFormTypes");
				relatedTypes.SetBinding(Layout.PaddingProperty, new Binding("Index", converter: (IValueConverter)FindResource("DepthToPadding")));
				relatedTypes.Spacing = 2.0;
				relatedTypes.TranslationY = -8.0;
				relatedTypes.Effects.Add(new TouchEffectWorkaround());

				var emptyLabel = new Label { HorizontalTextAlignment = TextAlignment.Center };
				emptyLabel.SetOnAppTheme(Label.TextColorProperty, FindResource("LightErrorColor"), FindResource("DarkErrorColor"));
				// The empty view appears when RelatedFormTypes has no items, and the error message
				// is formatted with this row's Text.
				emptyLabel.SetBinding(Label.TextProperty, new Binding("Text", stringFormat: StringResources.NoRecordTypesRelateToFormatMessage));
				BindableLayout.SetEmptyView(relatedTypes, emptyLabel);

				var loader = new qk();
				var itemTemplate = new DataTemplate(loader.LoadDataTemplate);
				// The new chain puts the nearest elements first, ahead of the existing parents.
				// For example, three parent entries become six: item template, related-types list,
				// row layout, then the three parents in their original order.
				var values = new object[parentValues.Length + 3];
				Array.Copy(parentValues, 0, values, 3, parentValues.Length);
				values[0] = itemTemplate;
				values[1] = relatedTypes;
				values[2] = layout;
				loader.parentValues = values;
				loader.root = root;
				BindableLayout.SetItemTemplate(relatedTypes, itemTemplate);

				layout.Children.Add(relatedTypes);
				return layout;
			}

			/// <summary>
			/// Walks the chain in order, and the first VisualElement whose own Resources holds the
			/// key wins. Entries that are not visual elements are skipped, and the application
			/// resources are used only when no element matches.
			/// </summary>
			private object FindResource(string key)
			{
				foreach (object parent in parentValues)
				{
					if (parent is VisualElement element && element.Resources.TryGetValue(key, out object value))
					{
						return value;
					}
				}
				return Application.Current.Resources[key];
			}

			/// <summary>
			/// ProvideValue is given a service provider that supplies an IProvideValueTarget
			/// pointing at the setter's Value, so the extension knows which target it is filling.
			/// </summary>
			private static BindingBase ThemeBinding(Setter setter, object light, object dark)
			{
				IMarkupExtension<BindingBase> extension = new AppThemeBindingExtension { Light = light, Dark = dark };
				return extension.ProvideValue(new SetterValueTarget(setter));
			}

			private sealed class SetterValueTarget : IServiceProvider, IProvideValueTarget
			{
				public SetterValueTarget(Setter setter)
				{
					TargetObject = setter;
				}

				public object TargetObject { get; }

				/// <summary>
				/// Reports the Setter.Value property as the target property.
				/// </summary>
				public object TargetProperty => typeof(Setter).GetProperty(nameof(Setter.Value));

				public object GetService(Type serviceType)
				{
					// This is the only service provided, and every other request gets null.
					return serviceType == typeof(IProvideValueTarget) ? this : null;
				}
			}
		}
	}
}
