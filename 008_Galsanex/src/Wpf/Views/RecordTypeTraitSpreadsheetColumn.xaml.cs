/*
 * Edits one trait of a record in a spreadsheet-like column bound to a RecordValueEditor, and keeps
 * WPF keyboard focus in step with the view model's selection and focus flags. When the editor
 * becomes selected, the column moves focus into its values; when it is deselected, focus is
 * cleared from the last text box. Each raw edit text box is wired when it loads. It gets
 * data-context, visibility and key handlers, plus a focus-request handler stored per box so that
 * handler can be detached when the box's display value changes. Key presses that map to numpad
 * keys are passed on to the trait data.
 */
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Editors;

namespace Galsanex.Wpf.Views;

public partial class RecordTypeTraitSpreadsheetColumn : UserControl {

  /// <summary>
  /// Set only when a new DataContext is a RecordValueEditor; a later context of another type leaves
  /// the previous editor here.
  /// </summary>
  private RecordValueEditor? _vm;

  /// <summary>
  /// Remembers the box that last loaded or took keyboard focus. A newly loaded box replaces it only
  /// when the remembered one is not focused.
  /// </summary>
  private TextBox? _lastFocusedTextBox;

  /// <summary>
  /// Holds the exact delegate attached to each box, so InvalidateDataContext can detach it before
  /// attaching a new one.
  /// </summary>
  private readonly Dictionary<TextBox, EventHandler> _focusHandlers = new();

  public RecordTypeTraitSpreadsheetColumn() {
    this.InitializeComponent();
    this.DataContextChanged += OnDataContextChanged;
  }

  /// <summary>
  /// Unhooks the old view model so a replaced editor no longer drives this column, then syncs focus
  /// with the current selection state.
  /// </summary>
  private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e) {
    if (e.OldValue is INotifyPropertyChanged oldNpc) {
      oldNpc.PropertyChanged -= OnViewModelPropertyChanged;
    }
    if (e.NewValue is RecordValueEditor vm) {
      vm.PropertyChanged += OnViewModelPropertyChanged;
      _vm = vm;
    }
    InvalidateSelected();
  }

  private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e) {
    if (e.PropertyName == nameof(_vm.IsSelected)) { 
      InvalidateSelected();
    }
  }

  /// <summary>
  /// When selected with no display values, there is no text box to focus, so the items control
  /// takes focus: directly on the UI thread, or queued otherwise. If no value reports focus, the
  /// last value raises a focus request, which reaches its box through the handler from
  /// InvalidateDataContext. A value that already has focus keeps it.
  /// </summary>
  private void InvalidateSelected() {
    if (_vm!.IsSelected) {
      if (_vm.TraitData.DisplayValues.Count == 0) { 
        if (this.Dispatcher.CheckAccess()) {
          this.TraitDataItemsControl.Focus();
        }
        else {
          this.Dispatcher.BeginInvoke(() => this.TraitDataItemsControl.Focus());
        }
        return;
      }
      if (_vm.TraitData.DisplayValues.All(d => !d.TraitData.IsFocused)) {
        var dv = _vm.TraitData.DisplayValues.LastOrDefault();
        dv?.RaiseFocusRequest();
      }
      return;
    }

    if (this.Dispatcher.CheckAccess()) {
      this.ClearFocusOnDeselect();
    }
    else {
      this.Dispatcher.BeginInvoke(this.ClearFocusOnDeselect);
    }
  }
  /// <summary>
  /// Acts only if the remembered box still holds focus, so deselecting does not clear focus that
  /// has moved elsewhere. It clears both the logical focus in its scope and the keyboard focus.
  /// </summary>
  private void ClearFocusOnDeselect() {
    if (_lastFocusedTextBox?.IsFocused == true) {
      FocusManager.SetFocusedElement(FocusManager.GetFocusScope(_lastFocusedTextBox), null);
      Keyboard.ClearFocus();
    }
  }

  /// <summary>
  /// Loaded can fire more than once for the same box, so each handler is removed before it is
  /// added, which keeps one subscription per box.
  /// </summary>
  private void OnRawEditBoxLoaded(object sender, RoutedEventArgs e) {
    var textBox = (TextBox)sender;
    textBox.DataContextChanged -= OnTextBoxDataContextChanged;
    textBox.IsVisibleChanged -= OnTextBoxVisibilityChanged;
    textBox.PreviewKeyDown -= OnTextKeyDown;
    textBox.DataContextChanged += OnTextBoxDataContextChanged;
    textBox.IsVisibleChanged += OnTextBoxVisibilityChanged;
    textBox.PreviewKeyDown += OnTextKeyDown;

    if (_lastFocusedTextBox?.IsFocused != true) {
      _lastFocusedTextBox = textBox;
    }
    this.InvalidateDataContext(textBox);
  }

  private async void OnTextKeyDown(object sender, KeyEventArgs e) {
    if (_vm is null || sender is not TextBox textBox) {
      return;
    }
    
    // On read-only boxes, the key first moves the focus flags to this box's display value. Minus
    // negates a decimal value and numpad keys are forwarded, but only for Number and Decimal
    // traits.
    if (textBox.IsReadOnly is true) {
      var display = textBox.DataContext as TraitDataDisplayValue;
      // Update readonly focus display
      if (display is not null && !display.TraitData.IsFocused) { 
        foreach (var d in _vm.TraitData.DisplayValues) { 
          d.TraitData.IsFocused = display == d;
        }
      }

      // Negation and keypad handling on read-only boxes apply only to numeric traits (the older
      // model's identity traits of value type 12 have no data type here).
      if (_vm.Trait.DataType is DataType.Number or DataType.Decimal) {
        // allow negates on readonly to toggle values; changing values allowed, not caret moves
        if (e.Key is Key.Subtract or Key.OemMinus 
          && display?.TraitData is DecimalTraitDataEditor decTrait) {
          decTrait.HandleNegateKey();
          e.Handled = true;
          return;
        }

        var numPadKey = NumPadView.ToNumPadKey(e);
        if (numPadKey is not null) {
          e.Handled = await _vm.TraitData.HandleNumPadKey(numPadKey.Value);
        }
      }
      return;
    }

    var actualNumPadKey = NumPadView.ToNumPadKey(e);
    if (actualNumPadKey is not null) {
      switch (actualNumPadKey) {
        // A Home that came from the Left arrow is forwarded only when the caret is at index 0, and
        // End from Right only at the end of the text. For example, with text "12" and the caret at
        // 1, Left just moves the caret. Keys not listed here stay with the box.
        case NumPadKey.Home when e.Key is not Key.Left || textBox.CaretIndex == 0:
        case NumPadKey.End when e.Key is not Key.Right || textBox.CaretIndex == textBox.Text.Length:
        case NumPadKey.Up:
        case NumPadKey.Down:
        case NumPadKey.Right:
        case NumPadKey.Left:
          e.Handled = await _vm.TraitData.HandleNumPadKey(actualNumPadKey.Value);
          break;
      }
    }
  }

  /// <summary>
  /// Finishes a focus request that is still pending on the display value when the box becomes
  /// visible.
  /// </summary>
  private void OnTextBoxVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) {
    var textbox = (TextBox)sender;
    if (textbox.IsVisible) { 
      var td = textbox.DataContext as TraitDataDisplayValue;
      if (td is not null && td.PendingFocusRequest) { 
        textbox.Focus();
      }
    }
  }

  [SuppressMessage("Style", "IDE0060:Remove unused parameter")]
  private void OnTextBoxDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
    var textbox = (TextBox)sender;
    this.InvalidateDataContext(textbox);
  }

  /// <summary>
  /// Tag remembers the display value this box was last wired to, so the old subscription can be
  /// found whether the call comes from Loaded or DataContextChanged.
  /// </summary>
  private void InvalidateDataContext(TextBox textBox) {
    var oldValue = textBox.Tag as TraitDataDisplayValue;
    if (oldValue is not null && _focusHandlers.TryGetValue(textBox, out var oldHandler)) {
      oldValue.FocusRequested -= oldHandler;
    }
    // Runs through BeginInvokeOnUI so a request can be raised from any thread. A read-only box
    // shows its caret only when its text is blank.
    EventHandler onFocusRequested = (sender, args) => {
      System.Mvvm.Current.BeginInvokeOnUI(() => {
        // on focus event handlers always should favor to be read only if text is empty 
        if (textBox.IsReadOnly) {
          textBox.IsReadOnlyCaretVisible = string.IsNullOrWhiteSpace(textBox.Text);
        }
        textBox.Focus();
        if (!textBox.IsFocused) { // didn't actually take the focus, like with an IsVisible=false parent
          Keyboard.ClearFocus();
        }
      });
    };
    _focusHandlers[textBox] = onFocusRequested;
    var newValue = textBox.DataContext as TraitDataDisplayValue;
    if (newValue is not null) {
      textBox.Tag = newValue;
      newValue.FocusRequested += onFocusRequested;
      // A request raised before this box was wired is honoured now, then cleared so it is not
      // replayed.
      if (newValue.PendingFocusRequest) { 
        onFocusRequested(this, EventArgs.Empty);
        newValue.PendingFocusRequest = false;
      }
    }

  }

  /// <summary>
  /// Ignores focus that lands on an element inside the box. Across every trait of the record, only
  /// the focused display value keeps its flag. A trait none of whose values matched gets its own
  /// flag set by whether it is the focused value's parent.
  /// </summary>
  private void OnRawEditKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
    if (sender is TextBox textBox) {
      var display = textBox.DataContext as TraitDataDisplayValue;
      if (display is not null) {
        if (!object.Equals(e.NewFocus, textBox)) {
          return;
        }

        foreach (var trait in _vm.RecordEditor.RecordTraits) { 
          var hasFocus = false;
          foreach (var d in trait.TraitData.DisplayValues) {
            d.TraitData.IsFocused = d == display;
            if (d.TraitData.IsFocused) { 
              hasFocus = true;
            }
          }
          if (!hasFocus) { 
            trait.TraitData.IsFocused = trait == display.TraitData.Parent;
          }
        }
      }
    }
    
    // Focusing a box in an unselected column selects it. The command runs on a worker task that is
    // not awaited, and the editor's Logger is handed to SafeFireAndForget.
    if (this.DataContext is RecordValueEditor vm && !vm.IsSelected) {
      Task.Run(() => vm.SelectCommand.Execute(null)).SafeFireAndForget(vm.Logger);
    }

    if (sender is TextBox tb) {
      // Puts the caret at the end with nothing selected, matching TextBoxBase_OnTextChanged.
      tb.Select(tb.Text.Length, 0);
      _lastFocusedTextBox = tb;
    }
  }

  private void OnHeaderClick(object sender, RoutedEventArgs e) {
    if (this.DataContext is RecordValueEditor vm
     && vm.Trait is not null) {
      // Shows the trait name and the editor's description as a notice toast, without awaiting it.
      ToastNotification.Show(
        $"{vm.Trait.Name} {vm.Description}",
        severity: NotificationSeverity.Notice
      ).SafeFireAndForget();
    }
  }

  private void TextBoxBase_OnTextChanged(object sender, TextChangedEventArgs e) {
    var textBox = (TextBox)sender;
    textBox.Select(textBox.Text.Length, 0);
  }
}
