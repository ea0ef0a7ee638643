/*
 * Inserts custom key taps raised by an edit-record view model into whichever native view has
 * focus, then tries to keep that view focused with the soft keyboard shown. OnAttached subscribes
 * only when the element's binding context is an EditRecordViewModel, and OnDetached removes that
 * handler and drops the reference. Elements without that view model have their control made
 * non-focusable, and any container blocks focus for its descendants.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.Core.View;
using Java.Lang;
using Galsanex.ViewModel;
using Exception = System.Exception;
using Math = Java.Lang.Math;
using Object = Java.Lang.Object;
using Stopwatch = System.Diagnostics.Stopwatch;
using View = Android.Views.View;
using Xamarin.Forms.Platform.Android;

namespace Galsanex.Droid.Effects;

public class CustomKeyEffect : PlatformEffect
{
    /// <summary>
    /// Held so OnDetached can unsubscribe from the same instance OnAttached subscribed to.
    /// </summary>
    private EditRecordViewModel _editViewModel;

    protected InputMethodManager Input => (InputMethodManager) Android.App.Application.Context.GetSystemService(Context.InputMethodService);

    protected override void OnAttached()
    {
        _editViewModel = Element?.BindingContext as EditRecordViewModel;
        
        if (_editViewModel is not null)
        {
            _editViewModel.PreviewCustomKeyTap += OnCustomKeyTapped;
        }
        else if (Control is not null)
        {
            Control.Focusable = false;
        }
        
        if (Container is not null)
        {
            Container.Focusable = false;
            Container.DescendantFocusability = DescendantFocusability.BlockDescendants;
        }
    }

    private async void OnCustomKeyTapped(object sender, CustomKeyTapEventArgs e)
    {
        // Falls back to the application context's activity when there is no control.
        Activity activity = Control?.Context.GetActivity() ?? Android.App.Application.Context.GetActivity();

        if (activity?.CurrentFocus is { } currentFocus)
        {
            // Captured before inserting so it can be put back once focus has been restored below.
            var selected = _editViewModel?.Selected;

            if (currentFocus is EditText editText)
            {
                // Negative selection values clamp to 0, and Replace takes the smaller value as its
                // start; e.g. start 5 and end 2 replace characters 2 to 5 with the key text.
                var start = Math.Max(0, editText.SelectionStart);
                var end = Math.Max(0, editText.SelectionEnd);

                // Empty text, or a selection start at the end of the text, appends the key instead
                // of replacing.
                if (!string.IsNullOrEmpty(editText.Text) && start != editText.Text?.Length && editText.EditableText != null)
                {
                    editText.EditableText.Replace(Math.Min(end, start), Math.Max(end, start), new Java.Lang.String(e.Key.DisplayKey), 0, e.Key.DisplayKey.Length);
                }
                else
                {
                    editText.Append(e.Key.DisplayKey);
                }
            }
            else
            {
                // A focused view that is not an EditText gets the key through a temporary input
                // connection; cursor position 1 leaves the cursor after the committed text.
                var inputConnection = new BaseInputConnection(currentFocus, true);
                inputConnection.CommitText(e.Key.DisplayKey, 1);
                inputConnection.Dispose();
            }
            
            e.Handled = true;

            // This result later decides whether the keyboard is shown again and the selection
            // restored.
            var show = Input.ShowSoftInput(currentFocus, ShowFlags.Forced);

            // Polls every 10 ms. If focus is still on the same view after 700 ms, the handler ends
            // there; the loop exits only once focus has moved elsewhere.
            var stopwatch = Stopwatch.StartNew();

            do
            {
                if (currentFocus == activity.CurrentFocus)
                {
                    if (stopwatch.ElapsedMilliseconds > 700)
                    {
                        return;
                    }

                    await Task.Delay(10);
                }
            }
            while (currentFocus == activity.CurrentFocus);
            
            // Focus moved away, so it is requested back for the view that received the key.
            currentFocus.RequestFocus();

            if (show)
            {
                Input.ShowSoftInput(currentFocus, ShowFlags.Forced);

                if (selected is not null && _editViewModel is not null)
                {
                    _editViewModel.Selected = selected;

                    if (!selected.TraitData.IsFocused)
                    {
                        selected.TraitData.IsFocused = true;
                    }
                }
            }
        }
    }

    protected override void OnDetached()
    {
        if (_editViewModel != null)
        {
            _editViewModel.PreviewCustomKeyTap -= OnCustomKeyTapped;
            _editViewModel = null;
        }
    }
}
