/*
 * Keeps the text box's keyboard focus in step with the bound editor's focused and selected flags.
 * When the DataContext becomes a TraitDataEditor, the view subscribes to its Selected event. It
 * asks for focus whenever the editor is focused or selected: on load, on a context change and on
 * selection. When the box gains focus, it clears IsFocused on the other editors of the same parent
 * array and marks its own editor focused. A text change with no key press before it re-requests
 * focus and moves the caret to the end.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using Galsanex.ViewModel.TraitDataValues.Editors;
using DorneBex.Wpf;

namespace Galsanex.Wpf.Views;

[AutoView(typeof(ITextListItemEditor))]
public partial class StringTraitDataView : UserControl, IView<ITextListItemEditor>
{
    /// <summary>
    /// Set by PreviewKeyDown and cleared after every TextChanged, so a non-null value marks the
    /// current text change as typed by the user.
    /// </summary>
    private KeyEventArgs _lastKey;
    /// <summary>
    /// Held so the Selected handler can be removed on the next context change; if the new context
    /// is not a TraitDataEditor, the old reference stays but is no longer subscribed.
    /// </summary>
    private TraitDataEditor _vm;

    public StringTraitDataView()
    {
        DataContextChanged += OnDataContextChange;

        InitializeComponent();

        StringInput.GotFocus += OnTextBoxGotFocus;
        StringInput.PreviewKeyDown += OnTextBoxKeyDown;
        StringInput.TextChanged += OnTextChanged;
        // Loaded covers an editor that was already focused or selected before the box entered the
        // visual tree.
        StringInput.Loaded += OnTextLoaded;
    }

    private void OnTextLoaded(object sender, RoutedEventArgs e)
    {
        FocusIfSelected();
    }

    private void OnTextBoxKeyDown(object sender, KeyEventArgs e)
    {
        _lastKey = e;
    }

    private void OnTextBoxGotFocus(object sender, RoutedEventArgs e)
    {
        if (_vm == null)
        {
            return;
        }

        var stringData = _vm as StringTraitDataEditor;
        if (stringData?.ParentArray != null)
        {
            foreach (TraitDataDisplayValue displayValue in stringData.ParentArray.DisplayValues)
            {
                // Only one editor in the array should keep IsFocused, so every sibling is cleared;
                // the current editor is skipped by reference.
                if (!ReferenceEquals(displayValue.TraitData, stringData) && displayValue.TraitData.IsFocused)
                {
                    displayValue.TraitData.IsFocused = false;
                }
            }
        }

        // Logs and sets the flag unless the editor is already both focused and selected.
        if (!_vm.IsFocused || !_vm.IsSelected)
        {
            _vm.Logger.LogInformation($"Textbox '{_vm.TraitName}' received focus");
            _vm.IsFocused = true;
        }
    }

    private void OnDataContextChange(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_vm != null)
        {
            _vm.Selected -= OnSelected;
        }

        if (e.NewValue is TraitDataEditor editor)
        {
            _vm = editor;
            _vm.Selected += OnSelected;

            FocusIfSelected();
        }
    }

    private void OnSelected(object sender, EventArgs e)
    {
        FocusIfSelected();
    }

    private void FocusIfSelected()
    {
        // Either flag is enough; Focus is requested through BeginInvokeOnUI rather than called
        // directly.
        if (_vm?.IsFocused == true || _vm?.IsSelected == true)
        {
            System.Mvvm.Current.BeginInvokeOnUI(() => { StringInput.Focus(); });
        }
    }

    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // No key press before the change means the text was set from code, such as a binding; the
        // caret goes to the end, so "abc" gives index 3.
        if (_lastKey == null)
        {
            FocusIfSelected();

            if (!string.IsNullOrEmpty(StringInput.Text))
            {
                StringInput.CaretIndex = StringInput.Text.Length;
            }
        }

        _lastKey = null;
    }
}
