namespace Galsanex.Wpf.Views
{
	#region Using Directives

	using System.Windows;
	using System.Windows.Controls.Primitives;
	using System.Windows.Input;
	using System.Windows.Threading;

	using DevExpress.Xpf.Editors;

	using Mvvm.Core;

	#endregion

	/// <summary>
	///     Interaction logic for LoginScreenView.xaml
	/// </summary>
	public partial class LoginScreenView : IView
	{
		#region Constructors

		/// <summary>
		///     Initializes a new instance of the <see cref="LoginScreenView" /> class.
		/// </summary>
		public LoginScreenView()
		{
			InitializeComponent();
		}

		#endregion

		#region Methods

		/// <summary>
		///     Handles when the password show/hide has been clicked
		/// </summary>
		private void OnPasswordToggleMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// Confirm Password
			if (sender == this.ConfirmPasswordVisibilityToggle)
			{
				// IsChecked still holds its pre-click value here, because preview mouse-up runs
				// before the ToggleButton toggles, so true means it is about to become unchecked.
				if (this.ConfirmPasswordVisibilityToggle.IsChecked == true)
				{
					this.FocusEditor(this.ConfirmPasswordEdit);
				}
				else
				{
					this.FocusEditor(this.ConfirmPasswordText);
				}
			}

			// Password
			else if (sender == this.PasswordVisibilityToggle)
			{
				if (this.PasswordVisibilityToggle.IsChecked == true)
				{
					this.FocusEditor(this.PasswordEdit);
				}
				else
				{
					this.FocusEditor(this.PasswordText);
				}
			}
		}

		/// <summary>
		///     Moves keyboard focus to the given editor.
		/// </summary>
		private void FocusEditor(TextEditBase textEditBase)
		{
			// Deferred to ContextIdle so focus lands after the toggle and pending layout finish; a
			// field that is not yet visible cannot take keyboard focus.
			this.Dispatcher.BeginInvoke(
				DispatcherPriority.ContextIdle,
				new System.Action(() => Keyboard.Focus(textEditBase)));
		}
		#endregion
	}
}
