/*
 * Builds the editing area for a record type's trait settings, where each edit control view model
 * in a bindable layout gets its view from a template table keyed by type. The constructor
 * registers that table once, through a selector that walks the item's type chain and falls back to
 * a header label. The event handlers adjust the keyboard for decimal entry and move focus into an
 * entry when the button beside it is clicked. The related-type template binds a button to a
 * relationship setup view model's form command and appearance.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using System.Threading.Tasks;
using Xamarin.Forms.Xaml;
using Galsanex.Storage.Model.MetaData;
using System.Windows.Input;
using Galsanex.ViewModel;
using Galsanex.Model;
using Galsanex.ViewModel.RecordTypeDesign;

namespace Galsanex.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class EditRecordTypeTraitControls : ContentView
	{
		private ScrollView ScrollViewer;

		public EditRecordTypeTraitControls()
		{
			InitializeComponent();
			// Set after InitializeComponent so the layout exists. If an item's own type and one of
			// its base types are both keys, the template for its own type is used, because the
			// lookup starts there.
			BindableLayout.SetItemTemplateSelector(EditControlsLayout, new EditControlTemplateSelector(new Dictionary<Type, DataTemplate>
			{
				[typeof(SelectableListConfigurationControl)] = new DataTemplate(CreateSelectableListConfigurationView),
				[typeof(DecimalMetaDataControl)] = CreateDecimalMetaDataTemplate(),
				[typeof(NumericMetaDataControl)] = new DataTemplate(LoadNumericTraitTemplate),
				[typeof(AllowMultiSelectConfigurationControl)] = CreateAllowMultiSelectTemplate(),
				[typeof(AllowUserEditsConfigurationControl)] = CreateAllowUserEditsTemplate(),
				[typeof(IsColoredConfigurationControl)] = CreateIsColoredTemplate(),
				[typeof(DefaultValueMetaDataOptions)] = new DataTemplate(LoadDefaultValueTraitTemplate),
				[typeof(PickListConfigurationControl)] = new DataTemplate(CreatePickListValuesLayout),
				[typeof(BooleanOptionControl)] = CreateBooleanOptionTemplate(),
				[typeof(DateTraitMetaDataOptionsControl)] = CreateDateTraitOptionsTemplate(),
				[typeof(RelationshipFieldSetupViewModel)] = CreateRelatedTypeTemplate(),
				[typeof(RelationshipFieldOptionsViewModel)] = CreateRelationshipFieldOptionsTemplate(),
				[typeof(CustomKeysConfigurationControl)] = new DataTemplate(LoadCustomKeysConfigurationTemplate)
			}));
		}

		/// <summary>
		/// An edit control's template: the one made for its type, else for the nearest base type
		/// (a select list's default value takes the default value template); any other control
		/// shows its header.
		/// </summary>
		private sealed class EditControlTemplateSelector : DataTemplateSelector
		{
			private readonly Dictionary<Type, DataTemplate> _templates;
			/// <summary>
			/// A single label template is shared by every item that has no registered type in its
			/// chain. The label's text is bound to Header on that item.
			/// </summary>
			private readonly DataTemplate _headerTemplate = new DataTemplate(() =>
			{
				var label = new Label();
				label.SetBinding(Label.TextProperty, nameof(EditControlViewModel.Header));
				return label;
			});

			public EditControlTemplateSelector(Dictionary<Type, DataTemplate> templates) => _templates = templates;

			protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
			{
				// A null item skips the loop and gets the header template. For a type C deriving
				// from B, the lookup checks C, then B, then object.
				for (var type = item?.GetType(); type != null; type = type.BaseType)
				{
					if (_templates.TryGetValue(type, out var template))
					{
						return template;
					}
				}

				return _headerTemplate;
			}
		}

		public Thickness ScrollViewPadding
		{
			// Reads and writes the scroll view's padding directly, with no separate stored value.
			get => ScrollViewer.Padding;
			set => ScrollViewer.Padding = value;
		}

		private void OnDecimalFieldSizeChanged(object sender, EventArgs e)
		{
			if (sender is Controls.EntryView entry)
			{
				// The input scope changes only when the culture's decimal separator is a comma.
				// The new scope includes punctuation, so the comma can be typed. With any other
				// separator the entry keeps its current scope.
				if (System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == ",")
				{
					Galsanex.Views.Effects.KeyboardEffect.SetInputScope(entry, InputScope.NumbersAndPunctuation);
				}
			}
		}

		private async void IconButton_Clicked(object sender, EventArgs e)
		{
			if (sender is Controls.IconButton iconButton)
			{
				if (iconButton.Parent is StackLayout layout)
				{
					// Expects the entry to be the first child of the button's parent stack. If it
					// is not, the click does nothing.
					var child = layout.Children[0];
					if (child is Controls.EntryView entry)
					{
						// Focus is requested 100 ms after the click rather than inside the handler
						// itself.
						await Task.Delay(100);
						entry.Entry.Focus();
					}
				}
			}
		}

		private DataTemplate CreateRelatedTypeTemplate()
		{
			return new DataTemplate(() =>
			{
				var stackLayout = new StackLayout();

				var label = new Label
				{
					FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
					Text = "Related Type"
				};
				stackLayout.Children.Add(label);

				var iconButton = new Controls.IconButton
				{
					HorizontalOptions = LayoutOptions.Start
				};
				// These bindings resolve against the item, a RelationshipFieldSetupViewModel.
				// Tapping the button runs SelectFormCommand, and the button shows the selected
				// form's icon, color and name.
				iconButton.SetBinding(Controls.TouchButton.CommandProperty, nameof(RelationshipFieldSetupViewModel.SelectFormCommand));
				iconButton.SetBinding(Controls.IconButton.IconProperty, nameof(RelationshipFieldSetupViewModel.SelectedFormIcon));
				iconButton.SetBinding(Controls.IconButton.IconColorProperty, nameof(RelationshipFieldSetupViewModel.SelectedFormColor));
				iconButton.SetBinding(Controls.LabelButton.LabelTextProperty, nameof(RelationshipFieldSetupViewModel.SelectedFormName));
				stackLayout.Children.Add(iconButton);

				return stackLayout;
			});
		}
	}
}
