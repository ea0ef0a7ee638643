/*
 * Keeps keyboard focus and the combo box drop-down in step with the selection state of a
 * FormTraitViewModel DataContext. It follows PropertyChanged on whichever DataContext is current
 * and reacts to IsSelected by focusing the search text, opening the drop-down or focusing a
 * button. Focus and typing handlers select the view model through its SelectCommand and open the
 * drop-down. The drop-down is closed when focus is on none of the control, the combo box or the
 * search text.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// Interaction logic for FormDataAutoCompleteInputItem.xaml
    /// </summary>
    public partial class FormDataAutoCompleteInputItem : UserControl
    {
        public FormDataAutoCompleteInputItem()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;



            AutoCompleteComboBox.DropDownClosed += OnDropDownClosed;
            AutoCompleteComboBox.LostKeyboardFocus += OnInvalidateDropDownVisibility;

            SearchText.LostKeyboardFocus += OnInvalidateDropDownVisibility;

            this.LostKeyboardFocus += OnInvalidateDropDownVisibility;
        }

        void OnInvalidateDropDownVisibility(object sender, KeyboardFocusChangedEventArgs e)
        {
            // All three focus checks must be false, so focus that is still on one of these
            // elements leaves the drop-down open.
            if (SearchText.IsKeyboardFocused == false && AutoCompleteComboBox.IsKeyboardFocused == false && IsKeyboardFocused == false && AutoCompleteComboBox.IsDropDownOpen == true)
            {
                AutoCompleteComboBox.IsDropDownOpen = false;
            }               
        }

        void OnDropDownClosed(object sender, EventArgs e)
        {
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);

            // select first item on enter if not prephilled
            if (e.Key == Key.Enter && AutoCompleteComboBox.IsDropDownOpen && AutoCompleteComboBox.HasItems)
            {
                // This takes the first item even when nothing was highlighted. Setting Handled
                // stops the tunnelling Enter before it reaches the child controls.
                AutoCompleteComboBox.SelectedIndex = 0;
                AutoCompleteComboBox.IsDropDownOpen = false;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Unsubscribing from the old context first stops a replaced view model from still driving
        /// this control. The final call handles a new context that is already selected.
        /// </summary>
        void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is INotifyPropertyChanged oldINPV)
            {
                oldINPV.PropertyChanged -= OnViewModelPropertyChanged;
            }

            if (e.NewValue is INotifyPropertyChanged newINPV)
            {
                newINPV.PropertyChanged += OnViewModelPropertyChanged;
            }

            InvalidateSelected();
        }

        void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes to any other property are ignored.
            if (e.PropertyName.Equals($"{nameof(FormTraitViewModel.IsSelected)}"))
            {
                InvalidateSelected();
            }
        }

        void InvalidateSelected()
        {
            // Nothing happens unless the context is a selected FormTraitViewModel and the control
            // is visible.
            var viewMode = DataContext as FormTraitViewModel;
            if (viewMode == null ||
                viewMode.IsSelected == false ||
                IsVisible == false)
            {
                return;
            }
            if (SearchText.IsVisible)
            {
                SearchText.Focus();
            }
            else
            {
                // With a closed, visible combo box holding one item or none, nothing gets focus or
                // opens. The buttons are reached only when the drop-down is already open or the
                // combo box is hidden.
                if (AutoCompleteComboBox.IsDropDownOpen == false &&
                    AutoCompleteComboBox.IsVisible)
                {
                    if (AutoCompleteComboBox.Items.Count > 1)
                    {
                        AutoCompleteComboBox.IsDropDownOpen = true;
                    }
                }
                else
                {
                    // Both checks are needed because IsVisible also depends on the ancestors being
                    // shown.
                    if (AddNewButton.IsVisible && AddNewButton.Visibility == Visibility.Visible)
                    {
                        AddNewButton.Focus();
                    }
                    else
                    {
                        if (SelectedButton.IsVisible)
                        {
                            SelectedButton.Focus();
                        }
                    }
                }
            }
        }

        void OnAutoCompleteBoxLoaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// This handler is shared: the sender decides whether focus landed on the combo box itself
        /// or on another element.
        /// </summary>
        void OnComboBoxGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender == AutoCompleteComboBox)
            {
                // Focus on the combo box is sent on to the search text. If the search text is
                // hidden or already focused, the row is selected and keyboard focus is cleared
                // instead.
                if (SearchText.IsFocused == false && SearchText.IsVisible)
                {
                    SearchText.Focus();
                }
                else
                {
                    Select();
                    Keyboard.ClearFocus();
                }

                e.Handled = true;
            }
            else
            {
                InvalidatePlaceHolderText();
                // For other senders the row is selected, and focus moves to the search text only
                // while the drop-down is closed.
                Select();
                if (AutoCompleteComboBox.IsDropDownOpen == false && AutoCompleteComboBox.IsVisible)
                {
                    SearchText.Focus();
                }
            }
        }

        void Select()
        {
            var viewMode = DataContext as FormTraitViewModel;
            if (viewMode != null)
            {
                // Checking IsSelected first keeps repeated focus events from issuing SelectCommand
                // again. A context of any other type is ignored.
                if (viewMode.IsSelected == false)
                {
                    viewMode.SelectCommand.Execute(null);
                }
            }
        }

        void OnComboBoxTextInput(object sender, TextCompositionEventArgs e)
        {
            InvalidatePlaceHolderText();
            // Typing opens the drop-down only when there is something to show.
            if (AutoCompleteComboBox.IsDropDownOpen == false &&
                AutoCompleteComboBox.IsVisible &&
                AutoCompleteComboBox.HasItems)
            {
                AutoCompleteComboBox.IsDropDownOpen = true;
            }
        }

        void InvalidatePlaceHolderText()
        {
        }

        void OnDropDownClick(object sender, RoutedEventArgs e)
        {
            if (SearchText.IsVisible && SearchText.IsFocused == false)
            {
                SearchText.Focus();
            }
            // The click opens the drop-down even when it has no items, unlike the typing path.
            AutoCompleteComboBox.IsDropDownOpen = true;
        }
    }
}
