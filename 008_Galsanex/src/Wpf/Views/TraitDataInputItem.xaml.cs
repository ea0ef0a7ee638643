using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Messaging;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views;

/// <summary>
/// Interaction logic for TraitDataInputItem.xaml
/// </summary>
public partial class TraitDataInputItem
{
	/// <summary>
	/// Hosts the raw text box for one value editor and keeps keyboard focus on it while its editor
	/// is selected.
	/// </summary>
	public TraitDataInputItem()
	{
		InitializeComponent();
		DataContextChanged += OnDataContextChanged;
	}

	/// <summary>
	/// Handlers are attached here rather than in XAML so the key handler is not live while the box
	/// first loads and takes focus.
	/// </summary>
	private void OnRawEditBoxLoaded(object sender, RoutedEventArgs e)
	{
		var textBox = (TextBox)sender;

		//  Don't apply a keyboard focus unless the RecordValueEdit is selected.
		if (textBox.DataContext is RecordValueEditor { IsSelected: true })
		{
			textBox.Focus();
			textBox.SelectAll();
		}

		//  We need to hook this up when the sender is loaded to make sure the event doesn't fire
		//  when it loads and gets keyboard focus.  We need the focus to work from our keyboard,
		//  not the controls themselves.

		textBox.PreviewKeyDown += OnRawEditKeyDown;
		textBox.Unloaded += OnTextBoxUnloaded;
		textBox.IsVisibleChanged += OnEditBoxVisibilityContextChanged;
	}

	private void OnDataContextChanged(
		object sender,
		DependencyPropertyChangedEventArgs e
	)
	{
		if (e.OldValue is INotifyPropertyChanged oldViewModel)
		{
			oldViewModel.PropertyChanged -= OnViewModelPropertyChanged;
		}

		if (e.NewValue is INotifyPropertyChanged newViewModel)
		{
			newViewModel.PropertyChanged += OnViewModelPropertyChanged;
		}

		// A reused item can receive an already selected editor, so focus is checked on every
		// context change, not just on selection.
		FocusIfSelected();
	}

	private void OnViewModelPropertyChanged(
		object? sender,
		PropertyChangedEventArgs e
	)
	{
		if (e.PropertyName.Equals(nameof(RecordValueEditor.IsSelected)))
		{
			// Deferred to the UI dispatcher because property changes may be raised off the UI
			// thread or before layout makes the box focusable.
			System.Mvvm.Current.BeginInvokeOnUI(FocusIfSelected);
		}
	}

	private void OnEditBoxVisibilityContextChanged(
		object sender,
		DependencyPropertyChangedEventArgs e
	)
	{
		FocusIfSelected();
	}

	/// <summary>
	/// Does nothing unless the box's own context is a selected RecordValueEditor; other context
	/// types are ignored.
	/// </summary>
	private void FocusIfSelected()
	{
		if (RawEditBox.DataContext is RecordValueEditor { IsSelected: true })
		{
			//  If focus didn't get set, clear any other keyboard focus.
			//  Otherwise, the keyboard will interact with other controls.
			if (!RawEditBox.Focus())
			{
				Keyboard.ClearFocus();
			}
		}
	}

	private void OnTextBoxUnloaded(object sender, RoutedEventArgs e)
	{
		var textBox = (TextBox)sender;
		textBox.PreviewKeyDown -= OnRawEditKeyDown;
		textBox.Unloaded -= OnTextBoxUnloaded;
		textBox.DataContextChanged -= OnEditBoxVisibilityContextChanged;
		textBox.IsVisibleChanged -= OnEditBoxVisibilityContextChanged;
	}

	/// <summary>
	/// Arrow keys pass to the text box for caret movement until the caret sits at an edge; only
	/// then do they reach the editor. Keys not mapped by NumPadView are never handled here.
	/// </summary>
	private async void OnRawEditKeyDown(object sender, KeyEventArgs e)
	{
		if (DataContext is RecordValueEditor viewModel
		    && sender is TextBox textBox)
		{
			if (NumPadView.ToNumPadKey(e) is { } numPadKey)
			{
				//  If this is a read-only control, we want our control (bound to the device key pad)
				//  to capture Enter and Space no matter where focus is.
				if (textBox.IsReadOnly)
				{
					switch (numPadKey)
					{
						case NumPadKey.Enter:
						case NumPadKey.Space:
							e.Handled = await viewModel.TraitData.HandleNumPadKey(numPadKey);
							break;

					}

					// Read-only boxes forward only Enter and Space; every other keypad key is left
					// unhandled.
					return;
				}

				switch (numPadKey)
				{
					case NumPadKey.Left:
						//  Let the text box move the caret unless it is already at the start.
						if (e.Key == Key.Left && textBox.CaretIndex != 0)
						{
							return;
						}

						break;

					case NumPadKey.Right:
						//  Let the text box move the caret unless it is already at the end.
						if (e.Key == Key.Right && textBox.CaretIndex != textBox.Text.Length)
						{
							return;
						}

						break;

					case NumPadKey.Up:
					case NumPadKey.Down:
					case NumPadKey.PageUp:
					case NumPadKey.PageDown:
						break;

					// Keys other than arrows and paging keep normal text box behaviour.
					default:
						return;
				}

				// e.Handled is set after an await, so routing may already have finished by then;
				// the result only counts if the call completes synchronously.
				e.Handled = await viewModel.TraitData.HandleNumPadKey(numPadKey);
			}
		}
	}

	private void OnRawEditKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
	{
		if (sender is FrameworkElement element)
		{
			if (element.DataContext is RecordValueEditor viewModel)
			{
				//  If the trait data editor doesn't know it's been selected...
				if (!viewModel.IsSelected)
				{
					//  ... update it so it does...
					viewModel.SelectCommand.Execute(null);
				}

				// When direct edits are blocked, the focus event is broadcast so a listener can
				// redirect input.
				if (viewModel.TraitData.PreventDirectEdit)
				{
					WeakReferenceMessenger.Default.Send(e);
				}
			}
		}
	}

	private void OnTextChange(object sender, TextChangedEventArgs e)
	{
		if (RawEditBox.IsReadOnly)
		{
			// Read-only text is written by code, so the caret is pinned to the end and kept off
			// the start.
			RawEditBox.CaretIndex = RawEditBox.Text.Length;
		}
	}
}
