/*
 * Text cell that trims leading whitespace from blank input and reports the first real response to
 * analytics, once per cell.
 */
using Galsanex.Services.Logging;
using Galsanex.Services.TraitValidation;
using Galsanex.Utility.Events;

using Xamarin.Forms;

namespace Galsanex.Views.Popup.TraitDataPicker.TraitDataValues
{
	public partial class LargeTextEntry : ILoggable
	{
		#region Backing Fields
		/// <summary>
		/// Starts at 0 and becomes -1 after the first report; the logged page number is whatever
		/// this holds at that moment.
		/// </summary>
		private int pageNumber;
		#endregion

		#region Constructor
		public LargeTextEntry()
		{
			InitializeComponent();
		}
		#endregion

		#region Event Handlers
		private void OnEditorTextChanged(object sender, TextChangedEventArgs args)
		{
			// Editors without a binding context are skipped; the as-cast further down still yields
			// null if that context is not a LargeTextEntryViewModel.
			if (!(sender is Editor editor) || editor.BindingContext is null) return;

			// Avoid a new line at the beginning
			if (string.IsNullOrWhiteSpace(editor.Text))
				editor.Text = editor.Text?.TrimStart();
			else
			// Only report this once
			if (pageNumber > -1)
			{
				// Log to analytics that the user responded to a question
				editor.Log<GeneralLogEvent<LargeTextEntryViewModel>>
					(new GeneralLogEvent<LargeTextEntryViewModel>(pageNumber, editor.BindingContext as LargeTextEntryViewModel, Name));
				pageNumber = -1;
			}
		}
		#endregion

		#region ILoggable Implementation
		public void Log(LogLevel level, string message, System.Exception? exception = null) =>
			this.Log(level, message, GetType(), exception);
		#endregion
	}
}
