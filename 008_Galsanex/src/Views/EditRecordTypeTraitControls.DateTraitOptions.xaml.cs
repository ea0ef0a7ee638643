/*
 * Builds a data template of four check-box rows for a date trait's options, with each row pairing
 * one bound check box with a title and a smaller description.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using ViewModel = Galsanex.ViewModel.RecordTypeDesign;

namespace Galsanex.Views
{
	public partial class EditRecordTypeTraitControls : ContentView
	{
		// Options shown for a date trait; bound to ViewModel.DateTraitMetaDataOptionsControl.
		private static DataTemplate CreateDateTraitOptionsTemplate()
		{
			// The factory runs each time the template is instantiated, so every use gets its own
			// new layout and controls instead of sharing one instance.
			return new DataTemplate(() =>
			{
				var options = new StackLayout { Margin = new Thickness(0, 6) };

				// The order of these calls sets the top-to-bottom order of the rows.
				options.Children.Add(CreateDateTraitOption("AllowFuture", "Allow future", "Allow users to select dates in the future"));
				options.Children.Add(CreateDateTraitOption("PreventPast", "Prevent past", "Restrict users from selecting dates in the past"));
				options.Children.Add(CreateDateTraitOption("DisplayElapsed", "Show elapsed time", "Show the elapsed time when displaying this value"));
				options.Children.Add(CreateDateTraitOption("IsRecordDate", "Record date", "Check if this field represents the record date"));

				return options;
			});
		}

		private static View CreateDateTraitOption(string path, string title, string description)
		{
			var row = new StackLayout { Orientation = StackOrientation.Horizontal };

			var checkBox = new CheckBox();
			// The binding has no explicit source, so the path resolves against the inherited
			// BindingContext; for example, "AllowFuture" reads that property of the context
			// object.
			checkBox.SetBinding(CheckBox.IsCheckedProperty, new Binding(path));
			row.Children.Add(checkBox);

			// Zero spacing keeps the title and the description together as one block beside the
			// check box.
			var texts = new StackLayout
			{
				Spacing = 0,
				VerticalOptions = LayoutOptions.Center
			};
			texts.Children.Add(new Label { Text = title });
			texts.Children.Add(new Label
			{
				FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
				Text = description
			});
			row.Children.Add(texts);

			return row;
		}
	}
}
