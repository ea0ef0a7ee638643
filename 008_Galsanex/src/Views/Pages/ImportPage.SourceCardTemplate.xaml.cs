/*
 * Builds, in code, the view tree for one card on the import page, plus two chaining helpers that
 * let bindings and values be attached inline inside object initializers. LoadDataTemplate nests a
 * Grid, a Frame and a DockLayout, and none of its bindings name a Source. They therefore resolve
 * against the inherited BindingContext, which is expected to expose the ImportableSourceViewModel
 * members IncludeInImport and NeedsConfiguration, plus the paths Icon, Color, Name,
 * MappedRecordType and ImportHost. IncludeInImport, NeedsConfiguration and ImportHost.ImportMode
 * decide which checkbox, icons and status lines show, and a tap on the card is bound to
 * ImportHost.SelectSourceCommand. Converters, styles and colors are read from the application
 * resources while the tree is being built.
 */
using Galsanex.Model;
using Galsanex.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Galsanex.Views.Effects;
using Galsanex.Data.Import;
using Galsanex.Views.Converters;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.CommunityToolkit.Converters;

namespace Galsanex.Views.Pages
{
    public partial class ImportPage : ContentPage
    {
        /// <summary>
        /// Each call returns a newly built card typed as object and reads no page state. Only the
        /// converter, style and color instances fetched from Application.Current.Resources are
        /// shared between cards, so those keys must already be registered when the first card is
        /// built.
        /// </summary>
        private object LoadDataTemplate()
        {
            // The outer grid only insets the frame by 8 horizontally and 2 vertically, which keeps
            // a small gap between neighbouring cards.
            return new Grid
            {
                Padding = new Thickness(8, 2),
                Children =
                {
                    new Frame
                    {
                        // Padding is horizontal only (12, 0), with vertical spacing coming from
                        // the DockLayout's own 4-unit top and bottom margin. IsClippedToBounds
                        // keeps children from drawing outside the frame.
                        Padding = new Thickness(12, 0),
                        HasShadow = false,
                        IsClippedToBounds = true,
                        Content = new DockLayout
                        {
                            Margin = new Thickness(0, 4),
                            LastChildFill = true,
                            Effects = { new TouchEffectWorkaround { CascadeWorkaround = false } },
                            Children =
                            {
                                new CheckBox
                                {
                                    // DockLayout places children in the order they are added: this
                                    // checkbox docks left, the icon strip docks right, and because
                                    // LastChildFill is true the final text column takes whatever
                                    // width is left. Reordering the children changes which one
                                    // fills. The -8 right margin pulls the next child 8 units
                                    // closer to the box. The box is hidden whenever
                                    // NeedsConfiguration is true, because the bound value passes
                                    // through the inverted-bool converter.
                                    VerticalOptions = LayoutOptions.Start,
                                    Margin = new Thickness(0, 0, -8, 0),
                                }
                                .WithValue(DockLayout.DockProperty, Dock.Left)
                                .WithBinding(CheckBox.IsCheckedProperty, new Binding(path: nameof(ImportableSourceViewModel.IncludeInImport)))
                                .WithBinding(VisualElement.IsVisibleProperty, new Binding(nameof(ImportableSourceViewModel.NeedsConfiguration),
                                    converter: (InvertedBoolConverter)Xamarin.Forms.Application.Current.Resources["InvertedBoolConverter"]))
                                .WithValue(VisualStateManager.VisualStateGroupsProperty, new VisualStateGroupList
                                {
                                    new VisualStateGroup
                                    {
                                        // The group and state names must match the ones the visual
                                        // state manager looks for, so renaming them silently drops
                                        // the effect. Only Disabled is defined, and in every other
                                        // state the opacity keeps its normal value.
                                        Name = "CommonStates",
                                        States = {
                                            new VisualState
                                            {
                                                // While the checkbox is disabled its opacity drops
                                                // to 0.24, and leaving the state removes the setter
                                                // again.
                                                Name = "Disabled",
                                                Setters = {
                                                    new Setter
                                                    {
                                                        // 0.24 dims the box rather than hiding it, so it
                                                        // still occupies its docked slot and the layout does
                                                        // not shift.
                                                        Property = VisualElement.OpacityProperty,
                                                        Value = 0.24,
                                                    },
                                                },
                                            },
                                        },
                                    },
                                }),
                                new StackLayout
                                {
                                    VerticalOptions = LayoutOptions.Center,
                                    Orientation = StackOrientation.Horizontal,
                                    Effects = { new TouchEffectWorkaround() },
                                    Children = 
                                    {
                                        new AppIconView
                                        {
                                            // The link icon's visibility comes from
                                            // ImportHost.ImportMode passed through the
                                            // nullable-enum converter with ImportMode.Mapped as
                                            // parameter. The list icon next to it has no
                                            // visibility binding, so it appears on every card.
                                            Icon = AppIcon.Link,
                                        }.WithBinding(VisualElement.IsVisibleProperty, new Binding(path: "ImportHost.ImportMode",
                                            converter: (NullableEnumToBoolConverter)Xamarin.Forms.Application.Current.Resources["NullableEnumToBoolConverter"], converterParameter: ImportMode.Mapped)),
                                        new AppIconView
                                        {
                                            Icon = AppIcon.FormatListBulletedSquare,
                                        }
                                    }
                                }.WithValue(DockLayout.DockProperty, Dock.Right),
                                new StackLayout
                                {
                                    Orientation = StackOrientation.Vertical,
                                    HorizontalOptions = LayoutOptions.FillAndExpand,
                                    Effects = { new TouchEffectWorkaround() },
                                    Children = 
                                    {
                                        new StackLayout
                                        {
                                            // The text column stacks a title row, a mapping row
                                            // and three status lines, each shown or hidden by its
                                            // own binding. "Tap to select Record Type for
                                            // mapping..." combines NeedsConfiguration and
                                            // IncludeInImport through AllTrueConverter. "Not
                                            // importing" shows when IncludeInImport is false, via
                                            // the inverted converter. "Importing as new record
                                            // type" combines ImportMode (parameter Create) with
                                            // IncludeInImport. The title row starts with an icon
                                            // bound to Icon and Color, whose visibility uses
                                            // ImportMode with the Create parameter, followed by
                                            // the Name label at the named size Medium, which
                                            // FontSizeConverter turns into a double.
                                            Orientation = StackOrientation.Horizontal,
                                            HorizontalOptions = LayoutOptions.Start,
                                            Children =
                                            {
                                                new AppIconView 
                                                {
                                                    // 24 matches the icon size in the mapping row below,
                                                    // so the two rows line up when both are visible.
                                                    IconSize = 24,
                                                }
                                                .WithBinding(AppIconView.IconProperty, new Binding(path: "Icon"))
                                                .WithBinding(AppIconView.IconColorProperty, new Binding(path: "Color"))
                                                .WithBinding(VisualElement.IsVisibleProperty, new Binding(path: "ImportHost.ImportMode",
                                                    converter: (NullableEnumToBoolConverter)Xamarin.Forms.Application.Current.Resources["NullableEnumToBoolConverter"], converterParameter: ImportMode.Create)),
                                                new Label
                                                {
                                                    FontSize = (double)new FontSizeConverter().ConvertFromInvariantString("Medium"),
                                                    VerticalOptions = LayoutOptions.Center,
                                                }.WithBinding(Label.TextProperty, new Binding(path: "Name")),
                                            }
                                        },
                                        new StackLayout
                                        {
                                            Orientation = StackOrientation.Horizontal,
                                            HorizontalOptions = LayoutOptions.Start,
                                            Children = 
                                            {
                                                new Label
                                                {
                                                    // The mapping row reads "Importing into ", then a
                                                    // status icon, then MappedRecordType.Name. The whole
                                                    // row's visibility combines ImportMode (parameter
                                                    // Mapped) and IncludeInImport through the
                                                    // AllTrueConverter resource. If MappedRecordType is
                                                    // null, the path binding yields no value and the
                                                    // label stays empty rather than throwing.
                                                    Style = (Style)Xamarin.Forms.Application.Current.Resources["SubTextStyle"],
                                                    VerticalOptions = LayoutOptions.Center,
                                                    Text = "Importing into "
                                                },
                                                new AppIconView 
                                                {
                                                    HorizontalOptions = LayoutOptions.Center,
                                                    IconSize = 24,
                                                    Triggers = {
                                                        new DataTrigger(typeof(AppIconView))
                                                        {
                                                            // The two DataTriggers switch the icon on
                                                            // NeedsConfiguration. One sets the Question icon in
                                                            // SecondaryColor. The other's setters hold Binding
                                                            // objects rather than fixed values, so while it is
                                                            // active the icon and its color follow the context's
                                                            // Icon and Color exactly as the title-row icon does.
                                                            Binding = new Binding(path: "NeedsConfiguration"),
                                                            Value = "True", Setters = {
                                                                new Setter { Property = AppIconView.IconProperty, Value = AppIcon.Question },
                                                                new Setter { Property = AppIconView.IconColorProperty, Value = (Color)Application.Current.Resources["SecondaryColor"] }
                                                            }
                                                        },
                                                        new DataTrigger(typeof(AppIconView))
                                                        {
                                                            Binding = new Binding(path: "NeedsConfiguration"),
                                                            Value = "False", Setters = {
                                                                new Setter { Property = AppIconView.IconProperty, Value = new Binding(path: "Icon") },
                                                                new Setter { Property = AppIconView.IconColorProperty, Value = new Binding(path: "Color") }
                                                            }
                                                        }
                                                    }
                                                },
                                                new Label
                                                {
                                                    VerticalOptions = LayoutOptions.Center,
                                                    Style = (Style)Xamarin.Forms.Application.Current.Resources["SubTextStyle"]
                                                }.WithBinding(Label.TextProperty, new Binding(path: "MappedRecordType.Name")),
                                            }
                                        }.WithBinding(VisualElement.IsVisibleProperty, new MultiBinding {
                                            Converter = (VariableMultiValueConverter)Xamarin.Forms.Application.Current.Resources["AllTrueConverter"], 
                                            Bindings = {
                                                new Binding(path: "ImportHost.ImportMode",
                                                    converter: (NullableEnumToBoolConverter)Xamarin.Forms.Application.Current.Resources["NullableEnumToBoolConverter"], converterParameter: ImportMode.Mapped),
                                                new Binding(nameof(ImportableSourceViewModel.IncludeInImport))
                                            }
                                        }),
                                        new Label
                                        {
                                            Style = (Style)Xamarin.Forms.Application.Current.Resources["SubTextStyle"],
                                            Text = "Tap to select Record Type for mapping...",
                                        }.WithBinding(VisualElement.IsVisibleProperty, new MultiBinding { 
                                            Converter = (VariableMultiValueConverter)Xamarin.Forms.Application.Current.Resources["AllTrueConverter"], 
                                            Bindings = {
                                                new Binding(nameof(ImportableSourceViewModel.NeedsConfiguration)),
                                                new Binding(nameof(ImportableSourceViewModel.IncludeInImport))
                                            }
                                        }),
                                        new Label
                                        {
                                            Style = (Style)Xamarin.Forms.Application.Current.Resources["SubTextStyle"],
                                            Text = "Not importing",
                                        }.WithBinding(VisualElement.IsVisibleProperty, new Binding(path: "IncludeInImport",
                                            converter: (InvertedBoolConverter)Xamarin.Forms.Application.Current.Resources["InvertedBoolConverter"])),
                                        new Label
                                        {
                                            Style = (Style)Xamarin.Forms.Application.Current.Resources["SubTextStyle"],
                                            Text = "Importing as new record type",
                                        }.WithBinding(VisualElement.IsVisibleProperty, new MultiBinding {
                                            Converter = (VariableMultiValueConverter)Xamarin.Forms.Application.Current.Resources["AllTrueConverter"], 
                                            Bindings = {
                                                new Binding(path: "ImportHost.ImportMode",
                                                    converter: (NullableEnumToBoolConverter)Xamarin.Forms.Application.Current.Resources["NullableEnumToBoolConverter"], converterParameter: ImportMode.Create),
                                                new Binding(nameof(ImportableSourceViewModel.IncludeInImport))
                                            }
                                        })
                                    }
                                }
                            }
                        }
                    }
                    .WithBinding(Interaction.TappedCommandProperty, new Binding(path: "ImportHost.SelectSourceCommand"))
                    .WithBinding(Interaction.TappedCommandParameterProperty, new Binding(path: "."))
                }
            };
        }
    }

    /// <summary>
    /// Chaining helpers used only inside the card builder, so that a binding or an attached value
    /// can be applied to an element while it is still being placed in a Children collection
    /// initializer.
    /// </summary>
    internal static class TemplateBindingExtensions
    {
        /// <summary>
        /// Applies the binding and returns the same instance typed as T, not BindableObject. This
        /// lets further WithBinding or WithValue calls chain on it and lets the result be added to
        /// a typed collection without a cast.
        /// </summary>
        public static T WithBinding<T>(this T bindable, BindableProperty property, BindingBase binding) where T : BindableObject
        {
            // This is the instance's own SetBinding, so a null bindable throws here before
            // anything is returned.
            bindable.SetBinding(property, binding);
            // Returning the argument, not a copy, keeps the configured element as the one inserted
            // into the tree.
            return bindable;
        }

        public static T WithValue<T>(this T bindable, BindableProperty property, object value) where T : BindableObject
        {
            // SetValue is needed for attached properties such as DockLayout.DockProperty and
            // VisualStateManager.VisualStateGroupsProperty, because they have no instance property
            // that could be set inside an object initializer.
            bindable.SetValue(property, value);
            // As with WithBinding, the same instance comes back so that a chain like
            // checkbox.WithValue(...).WithBinding(...) configures one element.
            return bindable;
        }
    }
}
