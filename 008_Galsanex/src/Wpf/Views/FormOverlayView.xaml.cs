/*
 * Code-behind for the form overlay: when a text box whose Tag is a StringFormItem reaches that
 * item's MaxLength, keyboard focus moves on to the next control.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Mvvm.Core;
using Mvvm.Core.ViewModel.FormOverlay;

namespace Galsanex.Wpf.Views
{
	/// <summary>
	/// Interaction logic for FormOverlayView.xaml
	/// </summary>
	public partial class FormOverlayView : UserControl, IView
	{
		public FormOverlayView()
		{
			InitializeComponent();
		}

		private void OnStringTextChanged(object sender, TextChangedEventArgs e)
		{
			if (!(sender is TextBox textBox) || !(textBox.Tag is StringFormItem stringFormItem))
				return;
			// E.g. with MaxLength 3, typing the third character moves focus on.
			if (textBox.Text.Length < stringFormItem.MaxLength)
				return;
			FocusNavigationDirection navigationDirection = FocusNavigationDirection.Next;
			(Keyboard.FocusedElement as UIElement)?.MoveFocus(new TraversalRequest(navigationDirection));
		}
	}
}
