/*
 * Code-behind for a list of numeric text boxes bound to a record value editor. Boxes register
 * themselves as they load, and while the record is selected focus goes to the last loaded visible
 * box, or keyboard focus is cleared if none takes it. Focusing a box selects its record and flags
 * only the matching per-value editor as focused. Backspace and Space go to the editor as num-pad
 * actions, and non-digit text input is blocked.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AsyncAwaitBestPractices;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Editors;

namespace Galsanex.Wpf.Views;

public partial class NumericListTraitDataInputItem
{
  /// <summary>
  /// Filled in load order by OnTextBoxLoaded and emptied on unload; FocusIfSelected relies on this
  /// order to pick the last box.
  /// </summary>
  private readonly List<TextBox> _textBoxes = [];

  public NumericListTraitDataInputItem()
  {
    DataContextChanged += OnDataContextChanged;
    InitializeComponent();
    Unloaded += OnUnLoad;
  }

  private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
  {
    // Detaching from the replaced view model keeps its selection changes from moving focus here.
    if (e.OldValue is INotifyPropertyChanged oldVm)
    {
      oldVm.PropertyChanged -= OnViewModelPropertyChanged;
    }

    if (e.NewValue is INotifyPropertyChanged newVm)
    {
      newVm.PropertyChanged += OnViewModelPropertyChanged;
    }

    FocusIfSelected();
  }

  private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
  {
    if (e.PropertyName == nameof(Galsanex.ViewModel.MenuItem.IsSelected))
    {
      // Focus work goes through InvokeOnUI because WPF controls must be touched on their UI
      // thread.
      System.Mvvm.Current.InvokeOnUI(FocusIfSelected);
    }
  }

  private void FocusIfSelected()
  {
    if (DataContext is not RecordValueEditor { IsSelected: true })
    {
      return;
    }

    List<TextBox> textBoxes = _textBoxes.Where(t => t.IsVisible && t.IsLoaded).ToList();
    // Only the last box is given focus; earlier ones are just checked. With three boxes where the
    // second already has focus, the loop returns at i = 1 and focus stays; if none has it, i = 2
    // focuses the third.
    for (int i = 0; i < textBoxes.Count; i++)
    {
      TextBox textBox = textBoxes[i];
      if (i == textBoxes.Count - 1)
      {
        textBox.Focus();
      }

      if (textBox.IsFocused && textBox.IsVisible)
      {
        return;
      }
    }

    // Reached when no visible, loaded box ends up focused, including when the list is empty.
    Keyboard.ClearFocus();
  }

  private void OnUnLoad(object sender, RoutedEventArgs e)
  {
    _textBoxes.Clear();
  }

  private void OnTextBoxLoaded(object sender, RoutedEventArgs e)
  {
    var textBox = (TextBox)sender;
    _textBoxes.Add(textBox);
    textBox.GotKeyboardFocus += OnTextBoxGotFocus;
    textBox.PreviewKeyDown += OnTextBoxPreviewKeyDown;
    // Only read-only boxes that show a caret get the handler that keeps the caret at the end of
    // the text.
    if (textBox.IsReadOnly && textBox.IsReadOnlyCaretVisible)
    {
      textBox.TextChanged += OnTextChanged;
    }

    // The first loaded box is skipped here, so while the record is selected each later box takes
    // focus and the last one keeps it.
    if (_textBoxes.Count > 1)
    {
      if (DataContext is RecordValueEditor
          {
            IsSelected: true
          })
      {
        textBox.Focus();
      }
    }
  }

  private void OnTextBoxPreviewKeyDown(object sender, KeyEventArgs e)
  {
    switch (e.Key)
    {
      case Key.Back:
      case Key.Space:
        if (sender is not TextBox textBox)
        {
          break;
        }

        if (textBox.DataContext is not TraitDataEditor editor)
        {
          break;
        }

        // Marked handled so the key never edits the text itself. Space becomes a barcode scan and
        // Back a backspace, and the task is not awaited, so the handler returns at once.
        e.Handled = true;
        Task<bool> handleKeypress = editor.HandleNumPadKey(e.Key == Key.Space ? NumPadKey.BarcodeScan : NumPadKey.BackSpace);
        handleKeypress.SafeFireAndForget();
        break;
    }
  }

  private void OnTextChanged(object sender, TextChangedEventArgs e)
  {
    if (sender is TextBox { IsReadOnly: true, IsReadOnlyCaretVisible: true } textBox)
    {
      textBox.CaretIndex = textBox.Text.Length;
    }
  }

  private void OnTextBoxGotFocus(object sender, KeyboardFocusChangedEventArgs e)
  {
    if (DataContext is RecordValueEditor record)
    {
      if (!record.IsSelected)
      {
        // Focusing any box selects its record if it isn't selected yet.
        record.SelectCommand.Execute(null);
      }

      if (sender is TextBox textBox)
      {
        if (textBox.DataContext is NumberTraitDataEditor focusedEditor)
        {
          if (record.TraitData is NumberArrayEditor numberArrayEditor)
          {
            var numberTraitData = numberArrayEditor.Values;
            foreach (var textBoxBinding in numberTraitData)
            {
              // Reference equality flags exactly the focused editor and clears the flag on every
              // other one.
              textBoxBinding.IsFocused = ReferenceEquals(textBoxBinding, focusedEditor);
            }
          }
        }
        else if (textBox.DataContext is DecimalTraitDataEditor focusedDecimalEditor)
        {
          if (record.TraitData is DecimalArrayEditor decimalArrayEditor)
          {
            var decimalTraitData = decimalArrayEditor.Values;
            foreach (var textBoxBinding in decimalTraitData)
            {
              textBoxBinding.IsFocused = ReferenceEquals(textBoxBinding, focusedDecimalEditor);
            }
          }
        }
      }
    }
  }

  private void StringInput_OnPreviewTextInput(object sender, TextCompositionEventArgs e)
  {
    var regex = new Regex("[^0-9]+");
    // Any typed chunk holding a non-digit, such as "-" or ".", is rejected whole.
    e.Handled = regex.IsMatch(e.Text);
  }

  private async void OnPreviewKeyboardFocus(object sender, RoutedEventArgs e)
  {
    // A touch keyboard that is already showing is hidden at once; otherwise the hide runs only on
    // this hardware type.
    if (MainWindow.Main.TouchKeyboardDecorator.KeyboardShowing)
    {
      MainWindow.Main.TouchKeyboardDecorator.HideKeyboard();
    }
    else if (App.JuniperHardwareType.IsMesaHandheld())
    {
      // This fires before keyboard is on screen, pause for a moment
      await Task.Delay(250);
      MainWindow.Main.TouchKeyboardDecorator.HideKeyboard();
    }
  }
}
