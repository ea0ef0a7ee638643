/*
 * Keeps keyboard focus in one spreadsheet-style form-trait column in step with its selection. With
 * a FormTraitViewModel as DataContext, IsSelected changes either move focus into the column or
 * clear it from the last focused text box. Each row text box, once loaded, is wired to focus
 * requests from its TraitDataDisplayValue and to keys that drive trait-data navigation. Gaining
 * focus marks the focused row across the record editor's traits and selects this column.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AsyncAwaitBestPractices;
using Mvvm.Core.Notification;
using Galsanex.Model;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Editors;

namespace Galsanex.Wpf.Views
{
	/// <summary>
	/// Interaction logic for FormTraitSpreadsheetColumn.xaml
	/// </summary>
	public partial class FormTraitSpreadsheetColumn : UserControl
	{
		private FormTraitViewModel _vm;
		/// <summary>
		/// Text box that most recently loaded or took focus; deselection clears focus only if this
		/// box still holds it.
		/// </summary>
		private TextBox _lastFocusedTextBox;

		public FormTraitSpreadsheetColumn()
		{
			InitializeComponent();
			this.DataContextChanged += OnDataContextChanged;
		}

		private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (e.OldValue is INotifyPropertyChanged oldAdapter)
				oldAdapter.PropertyChanged -= OnViewModelPropertyChanged;

			if (e.NewValue is FormTraitViewModel newViewModel)
			{
				newViewModel.PropertyChanged += OnViewModelPropertyChanged;
				_vm = newViewModel;
			}

			// A trait whose metadata marks it display-frozen keeps the subscription but skips the
			// focus sync below.
			if (ReservedMetaData.GetDisplayFrozen(_vm.FormTrait) == true)
				return;
			
			InvalidateSelected();
		}
		
		private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName.Equals(nameof(_vm.IsSelected)))
				InvalidateSelected();
		}

		private void InvalidateSelected()
		{
			if (_vm.IsSelected)
			{
				if (_vm.TraitData.DisplayValues.Count == 0)
				{
					(this.TraitDataItemsControl as UIElement)?.Focus();
				}
				else if (_vm.TraitData.DisplayValues.All(d => d.TraitData.IsFocused == false))
				{
					// If no row is focused yet, the last row is asked to take focus.
					_vm.TraitData.DisplayValues.LastOrDefault()?.RaiseFocusRequest();
				}
			}
			else
			{
				// Focus calls must run on the UI thread, so a change raised on another thread is
				// queued on the dispatcher.
				if (Dispatcher.CheckAccess())
					ClearFocusOnDeselect();
				else
					Dispatcher.BeginInvoke(new Action(ClearFocusOnDeselect));
			}
		}
		
		private void ClearFocusOnDeselect()
		{
			if (_lastFocusedTextBox?.IsFocused == true)
			{
				// Clears both logical focus in the box's scope and keyboard focus, so the
				// deselected column stops taking keystrokes.
				FocusManager.SetFocusedElement(FocusManager.GetFocusScope(_lastFocusedTextBox),null);
				Keyboard.ClearFocus();
			}			
		}

		private void OnRawEditBoxLoaded(object sender, RoutedEventArgs e)
		{
			var textBox = (TextBox)sender;
			// Loaded can fire again when the box re-enters the tree; removing first keeps each
			// handler attached once.
			textBox.DataContextChanged -= OnTextBoxDataContextChanged;
			textBox.IsVisibleChanged -= OnTextBoxVisibilityChanged;
			textBox.PreviewKeyDown -= OnTextKeyDown;
			textBox.DataContextChanged += OnTextBoxDataContextChanged;
			textBox.IsVisibleChanged += OnTextBoxVisibilityChanged;
			textBox.PreviewKeyDown += OnTextKeyDown;
			// A newly loaded row does not replace a remembered box that still has focus.
			if (_lastFocusedTextBox?.IsFocused != true)
				_lastFocusedTextBox = textBox;
			InvalidateDataContext(textBox);
		}
		
		/// <summary>
		/// Read-only cells act like a keypad: keys drive the trait data instead of editing text.
		/// Editable cells hand off only navigation keys.
		/// </summary>
		private async void OnTextKeyDown(object sender, KeyEventArgs e)
		{
			if (_vm != null)
			{
				if (sender is TextBox textBox)
				{
					if (textBox.IsReadOnly)
					{
						if (textBox.DataContext is TraitDataDisplayValue targetDisplayValue)
						{
							if (targetDisplayValue.TraitData.IsFocused == false)
							{
								foreach (TraitDataDisplayValue tdv in _vm.TraitData.DisplayValues)
									tdv.TraitData.IsFocused = ReferenceEquals(targetDisplayValue, tdv);
							}
						}

						// Numeric keys apply to Decimal and Integer traits and to Id traits whose
						// ValueType is 12.
						if (_vm.Trait.DataType == DataType.Decimal || _vm.Trait.DataType == DataType.Integer ||
						    (_vm.Trait.DataType == DataType.Id && _vm.Trait.ValueType == 12))
						{
							// Minus flips the sign through the decimal editor and is marked
							// handled so nothing else processes it.
							if ((e.Key == Key.Subtract || e.Key == Key.OemMinus))
							{
								if (textBox.DataContext is TraitDataDisplayValue displayValue &&
								    displayValue.TraitData is DecimalTraitDataEditor decimalDataValueAdapter)
								{
									decimalDataValueAdapter.HandleNegateKey();
									e.Handled = true;
									return;
								}
							}

							var numpadKey = NumPadView.ToNumPadKey(e);
							if (numpadKey.HasValue)
								e.Handled = await _vm.TraitData.HandleNumPadKey(numpadKey.Value);
						}
					}
					else
					{
						var numpadKey = NumPadView.ToNumPadKey(e);
						switch (numpadKey)
						{
							// Arrows move the caret until it reaches an edge: in "12.5" with the
							// caret at 2, Left stays in the box; at caret 0 it navigates to the
							// previous cell.
							case NumPadKey.Left when e.Key != Key.Left || textBox.CaretIndex == 0:
							case NumPadKey.Right when e.Key != Key.Right || textBox.CaretIndex == textBox.Text.Length:
							case NumPadKey.Up:
							case NumPadKey.Down:
							case NumPadKey.Previous:
							case NumPadKey.Next:
							{
								e.Handled = await _vm.TraitData.HandleNumPadKey(numpadKey.Value);
								break;
							}
						}
					}
				}
			}
		}
		
		private void OnTextBoxVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			var textBox = (TextBox)sender;
			if (textBox.IsVisible)
			{
				if (textBox.DataContext is TraitDataDisplayValue displayValue)
				{
					if (displayValue.PendingFocusRequest)
					{
						// Focus newly created TraitData rows when requested.
						textBox.Focus();
					}
				}
			}
		}		
		
		private void OnTextBoxDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			var textBox = (TextBox)sender;
			InvalidateDataContext(textBox);
		}

		/// <summary>
		/// Subscribes and unsubscribes to display value events - specifically, focus request events.
		/// Focus will be requested by the display value and initiated in the view here.
		/// </summary>
		private void InvalidateDataContext(TextBox textBox)
		{
			// Tag remembers the display value attached on an earlier pass, since DataContext
			// already shows the new one.
			if (textBox.Tag is TraitDataDisplayValue oldDataContext)
				oldDataContext.FocusRequested -= DisplayValue_OnFocusRequested;
			if (textBox.DataContext is TraitDataDisplayValue displayValue)
			{
				textBox.Tag = displayValue;
				displayValue.FocusRequested += DisplayValue_OnFocusRequested;
				if (displayValue.PendingFocusRequest)
				{
					// A request raised before this box was attached is served now and then
					// cleared.
					DisplayValue_OnFocusRequested(this, EventArgs.Empty);
					displayValue.PendingFocusRequest = false;
				}
			}

			void DisplayValue_OnFocusRequested(object sender, EventArgs args)
			{
				// "view" stuff needs to happen on the ui thread.
				Application.Current.BeginInvokeOnUI(() =>
				{
					if (textBox.IsReadOnly)
					{
						// A read-only cell shows its caret only when empty, marking where keypad
						// input will go.
						textBox.IsReadOnlyCaretVisible = string.IsNullOrWhiteSpace(textBox.Text);
					}

					textBox.Focus();
					
					// If Focus did not take, keyboard focus is dropped rather than left on another
					// cell.
					if(textBox.IsFocused == false)
						Keyboard.ClearFocus();
				});
			}
		}

		private void OnRawEditKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			if (sender is TextBox textBox && textBox.DataContext is TraitDataDisplayValue displayValue)
			{
				if (Equals(e.NewFocus, textBox) == false)
					return;
				// At most one row, the focused one, ends up IsFocused across all traits; focusing
				// a row of trait B clears every row of A and C.
				foreach (FormTraitViewModel formTrait in _vm.RecordEditor.FormTraits)
				{
					bool found = false;
					foreach (TraitDataDisplayValue tdv in formTrait.TraitData.DisplayValues)
					{
						tdv.TraitData.IsFocused = ReferenceEquals(tdv, displayValue);
						if (tdv.TraitData.IsFocused == true) 
							found = true;
					}

					// A trait with no focused row is flagged focused only if it hosts the focused
					// row's trait data.
					if (!found)
					{
						formTrait.TraitData.IsFocused = ReferenceEquals(formTrait, displayValue.TraitData.FormTraitHost);
					}
				}
			}
			
			// select the head of the trait data.
			if (DataContext is FormTraitViewModel formTraitViewModel && formTraitViewModel.IsSelected == false)
			{
				formTraitViewModel.SelectCommand.Execute(null);
			}

			if (sender is TextBox selectedTextBox)
			{
				// Caret goes to the end with nothing selected, and the box is remembered for later
				// deselection.
				selectedTextBox.Select(selectedTextBox.Text.Length, 0);
				_lastFocusedTextBox = selectedTextBox;
			}
		}

		private void OnHeaderClick(object sender, RoutedEventArgs e)
		{
			if (DataContext is FormTraitViewModel formTrait && formTrait.Trait != null)
			{
				// Clicking the header shows the description in a toast titled with the trait name,
				// without awaiting it.
				ToastNotification.Show(formTrait.Description, formTrait.Trait.Name)
					.SafeFireAndForget();
			}
		}

		private void TextBoxBase_OnTextChanged(object sender, TextChangedEventArgs e)
		{
			var textBox = (TextBox)sender;
			textBox.Select(textBox.Text.Length, 0);
		}
	}
}
