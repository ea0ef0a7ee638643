using System.Diagnostics;
using System.Runtime.CompilerServices;
using DevExpress.Xpf.Editors;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Windows.Devices.Input;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Editors;

namespace Galsanex.Wpf.Views
{
    public partial class TouchKeyboardAwareDecorator : Decorator
    {
        /// <summary>
        /// This field is static and shared by every decorator, so the last show or hide from any
        /// window sets it. A zero height selects the fallback estimates.
        /// </summary>
        private static Rect _occludedRect;
        private double _currentShift;
        private Window _occludedWindow;
        private bool _physicalKeyboardPresentLogged;
        /// <summary>
        /// Read only on hardware where IsMesa() is true.
        /// </summary>
        private int? _mesa2KeyboardCount;
        /// <summary>
        /// Null until cached; only false is ever stored.
        /// </summary>
        private bool? _physicalKeyboardPresent;

        [DllImport("user32.dll", EntryPoint = "GetDesktopWindow")]
        private static extern IntPtr GetDesktopWindow();

        protected override Size ArrangeOverride(Size finalSize)
        {
            var child = Child;
            if (child != null)
            {
                _currentShift = CalculateContentShift();
                if (Math.Abs(_occludedRect.Height) < double.Epsilon) // when the window isn't sized, the other calculations fail so this is a guess
                {
                    // The child is moved by the shift, so its height grows by the same amount
                    // while the keyboard height is unknown. This keeps its bottom from stopping
                    // short of the decorator bottom.
                    finalSize = new Size(finalSize.Width, finalSize.Height + Math.Abs(_currentShift));
                }
                child.Arrange(new Rect(new Point(0, _currentShift), finalSize));
            }
            return finalSize;
        }

        private double CalculateContentShift()
        {
            // Stays 0 when the keyboard is hidden or focus is outside this decorator, which
            // returns the content to its unshifted position.
            double shift = 0d;

            // Since there's a single global touch keyboard handler, decorators in other windows may be calling HideKeyboard without knowing whether the other window's keyboard is being shown.
            // This conditional block here makes sure the touch keyboard handler doesn't wrongly hide the keyboard all over the place because of other windows' decorators only working on their own windows.
            if (KeyboardShowing)
            {
                if (Keyboard.FocusedElement is FrameworkElement focusedElement && IsAncestorOf(focusedElement))
                {
                    // Starts from the shift already applied, so a field that is already visible
                    // keeps its place instead of jumping back.
                    shift = _currentShift;

                    // Requires _occludedWindow to be set and to share a visual tree with the
                    // element, because TransformToVisual throws otherwise.
                    var fromOccludedToSelf = focusedElement.TransformToVisual(_occludedWindow);
                    double focusedElementTopToOccludedWindowTopDistance = fromOccludedToSelf.Transform(new Point(0, 0)).Y;

                    // if the focused element is positioned partially above this decorator's top, this case should be handled
                    double focusedElementTopToDecoratedContentTopDistance = focusedElement.TransformToVisual(this).Transform(new Point(0, 0)).Y;
                    if (focusedElementTopToDecoratedContentTopDistance < 0)
                    {
                        // Moves the content down by the overshoot so the element's top meets the
                        // decorator's top. Example: current shift -100 and element top at -30 give
                        // -70.
                        shift = _currentShift - focusedElementTopToDecoratedContentTopDistance;
                    }
                    else
                    {
                        double focusedElementBottomToOccludedWindowTopDistance = focusedElement.RenderSize.Height + focusedElementTopToOccludedWindowTopDistance;

                        double occludedTop;
                        if (_occludedRect.Height > 0) // the occluded control's height was caught
                        {
                            // The keyboard is taken to sit at the window bottom, so its top is the
                            // rect height above that. Example: an 800 tall window and a 300 high
                            // rect give 500.
                            occludedTop = _occludedWindow.ActualHeight - _occludedRect.Height;
                        }
                        else // the occluded control's height was not caught, default to a backup scenario
                        {
                            // When the keyboard height is unknown, its top is guessed at 40% of
                            // the window height in landscape and 60% in portrait. Example: a
                            // 1280x800 window gives 320.
                            occludedTop = _occludedWindow.ActualWidth > _occludedWindow.ActualHeight ? _occludedWindow.ActualHeight * 0.4 : _occludedWindow.ActualHeight * 0.6;
                        }

                        // if the focused element is positioned where it'd be occluded by the touch keyboard, this
                        if (focusedElementBottomToOccludedWindowTopDistance > occludedTop)
                        {
                            // Positions are measured with the current shift already applied, so
                            // adding _currentShift turns the result into an absolute offset rather
                            // than a delta. Example: occludedTop 500, element bottom 600 and
                            // current shift 0 give -100, which lifts the element bottom to the
                            // keyboard top.
                            double calculatedShift = occludedTop - focusedElementBottomToOccludedWindowTopDistance + _currentShift;
                            // Limits the shift so its size never exceeds the element's current
                            // distance from the window top. Example: a calculatedShift of -150
                            // with the element top 80 below the window top gives -80.
                            shift = Math.Abs(calculatedShift) > focusedElementTopToOccludedWindowTopDistance ? -focusedElementTopToOccludedWindowTopDistance : calculatedShift;
                        }
                    }
                }
            }

            return shift;
        }

        protected override void OnPreviewTouchDown(TouchEventArgs e)
        {
            base.OnPreviewTouchDown(e);
            
            // LastTouchEvent is static, so a touch in any window counts for every decorator. Only
            // the first touch after a reset is logged.
            if (LastTouchEvent == DateTime.MinValue)
                App.Logger.LogDebug("Touch input detected.");
            
            LastTouchEvent = DateTime.Now;
        }
        
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);

            // Only reset the touch event if the keyboard was not from the touch keyboard.
            // We don't want to consider keyboard events we receive when showing/hiding the touch keyboard,
            if (!KeyboardShowing && LastTouchEvent != DateTime.MinValue)
            {
                var timeSinceLastTouchEvent = DateTime.Now - LastTouchEvent;
                // Key events within 2 seconds of a touch are treated as coming from the touch
                // keyboard. Example: a key pressed 3 seconds after a tap counts as physical input.
                if (timeSinceLastTouchEvent.TotalSeconds > 2)
                {
                    App.Logger.LogDebug("Physical keyboard input detected");
                    // MinValue means no touch since the last physical key.
                    // IsTouchKeyboardLikelyNeeded treats this as not needed.
                    LastTouchEvent = DateTime.MinValue;
                    
                    // Record that the system has a physical keyboard attached so it doesn't try to open it unnecessarily
                    if (PhysicalKeyboardPresent)
                    {
                        // This suppresses the touch keyboard for one minute through
                        // IsTouchKeyboardLikelyNeeded.
                        _physicalKeyboardConfirmed = DateTime.Now;
                    }
                }
            }
        }
        
        /// <summary>
        /// Use this inside of gotfocus/lostfocus to determine if the touch keyboard is needed.  Note that the user may have just
        /// clicked out of the text editor.  Logic is complicated, but the long story short:
        /// 1. TouchKeyboardAwareDecorator established in MainWindow and MainWindow determines if the touch keyboard should appear and execute.
        /// 2. This detects if a touch event was recently made to the window or keyboard
        /// 3. This uses a timeout to mark if the user made no effort to do a touch keyboard action and then clicked back into a text editor.
        /// 4. It allows keyboard presses to not invoke the keyboard
        /// 5. Clicking on specific input actions will reset the timeout
        /// 6. Special exceptions will allow a user to force hide a keyboard presented for a password edit box and show when clicked again
        /// 7. The physical keyboard present logic will allow physically attached keyboards to bypass the touch keyboard.
        /// </summary>
        protected bool IsTouchKeyboardLikelyNeeded
        {
            get
            {
               // Once the keyboard is up and a touch has been seen, it stays needed regardless of
               // the timers.
               if (KeyboardShowing && LastTouchEvent != DateTime.MinValue)
                   return true;
               
               var timeSinceLastTouchEvent = DateTime.Now - LastTouchEvent;
               // Requires a touch within the last 2 minutes. With LastTouchEvent at MinValue the
               // span is huge, so this fails.
               if (timeSinceLastTouchEvent.TotalMinutes < 2)
               {
                   var timeSinceTouchKeyboardConfirmed = DateTime.Now - _physicalKeyboardConfirmed;

                   // A physical key confirmed less than a minute ago outweighs a recent touch.
                   // While _physicalKeyboardConfirmed is still MinValue this always passes.
                   // Example: a touch 30 s ago and a physical key 90 s ago return true.
                   if (timeSinceTouchKeyboardConfirmed.TotalMinutes > 1)
                       return true;
               }

               return false;
            }
        }


        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // Handlers are hooked only when the decorator is already in a window at
            // initialization.
            if (Window.GetWindow(this) is not { } window)
                return;
            window.Loaded += ParentWindowLoaded;
        }

        public void ShowTouchKeyboard()
        {
            // Falls back to starting the process only when the COM call threw.
            if (!ToggleKeyboard())
            {
                App.Logger.LogDebug("Failed to toggle touch keyboard, manually starting keyboard process");
                StartTouchkeyboardProcess().SafeFireAndForget(App.Logger);
            }
        }
        
        static bool _startingKeyboardProcess;
        
        private static async Task<bool> StartTouchkeyboardProcess()
        {
            // This static flag stops a second start while one is in progress. Callers get true as
            // if the start succeeded.
            if (_startingKeyboardProcess)
            {
                App.Logger.LogDebug("Touch keyboard process is already starting");
                return true;
            }
                
            var existingProc = Process.GetProcessesByName("TabTip").FirstOrDefault();
            // If the process is already running, no second instance is started and false is
            // returned.
            if (existingProc == null) // this process has not been started
            {
                App.Logger.LogDebug("Starting keyboard process");
                Process process = null;
                _startingKeyboardProcess = true;
                if (await Task.Run(() =>
                    {
                        // The process is started on a thread pool thread so the UI thread is not
                        // blocked during launch.
                        process = Process.Start(@"C:\Program Files\Common Files\Microsoft Shared\Ink\TabTip.exe");
                        App.Logger.LogDebug($"Touch keyboard process started. Exited: {process?.HasExited}");
                        _startingKeyboardProcess = false;
                        return true;
                    }))
                {
                    return true;
                }
            }
            else
            {
                App.Logger.LogWarning("Failed to show keyboard, but process is running");
            }

            return false;
        }

        public bool HideKeyboard()
        {
            // Toggle cannot be told to hide, so it is called only while the keyboard is believed
            // to be showing; otherwise this returns false.
            return KeyboardShowing && ToggleKeyboard();
        }

        private bool ToggleKeyboard()
        {
            try
            {
                App.Logger.LogDebug(KeyboardShowing ? "Hiding touch keyboard" : "Showing touch keyboard");
                
                // Launching the windows 10 or 11 touch keyboard can use either of two techniques:
                // 1. If the touch keyboard process is not running, UIHostNoLaunch launches it and 2 works as well
                // 2. If the touch keyboard process is already running, ITipInvocation can just toggle its visibility
                var comObj = new UIHostNoLaunch() as ITipInvocation;
                // Flips visibility. KeyboardShowing is not changed here; it changes only when the
                // show or hide notifications arrive.
                comObj.Toggle(GetDesktopWindow());

                // Releases the COM object right away instead of leaving it to garbage collection.
                Marshal.ReleaseComObject(comObj);
                return true;
            }
            catch (Exception e)
            {
                App.Logger.LogWarning(e, e.Message);
                return false;
            }
        }

        public bool KeyboardShowing { get; private set; }
        public static DateTime LastTouchEvent { get; private set; }

        private void ParentWindowLoaded(object sender, RoutedEventArgs e)
        {
            var window = sender as Window;
            if (window == null) return;
            try
            {
                // The handlers are attached to the whole window, so focus changes anywhere in it
                // reach this decorator, not only those inside its child.
                TouchKeyboardEventManager.AddHandlers(window, HandleTouchKeyboardShowing, HandleTouchKeyboardHiding);
                Keyboard.AddGotKeyboardFocusHandler(window, HandleKeyboardFocus);
                Keyboard.AddLostKeyboardFocusHandler(window, HandleKeyboardLostFocus);
            }
            catch (Exception exception)
            {
                App.Logger.LogError(exception, exception.Message);
            }
            //remove event on subsequent calls (this method is called a lot)
            window.Loaded -= ParentWindowLoaded;
        }

        private void HandleKeyboardLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (KeyboardShowing)
            {
                // NewFocus can be null, so the currently focused element is used instead.
                var newFocus = e.NewFocus ?? Keyboard.FocusedElement;
            
                if (!IsSupportedTouchKeyboardInputItem(newFocus))
                {
                    App.Logger.LogDebug($"Hiding keyboard after lost focus of {e.OldFocus}.  New focus: {e.NewFocus}");
                    ToggleKeyboard();
                    e.Handled = true;
                }
            }
        }

        private IInputElement _lastKeyboardFocus;
        
        private void HandleKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Toggle only flips visibility. A repeated focus event for the same element must not
            // toggle again, or it would reverse the hide that was just requested.
            var isDuplicateEvent = _lastKeyboardFocus == e.NewFocus;
            _lastKeyboardFocus = e.NewFocus;
            _occludedWindow = sender as Window; // perhaps this assignment doesn't belong here but instead should be in a global handler that deals with keyboard focus
            if (!IsSupportedTouchKeyboardInputItem(e.NewFocus))
            {
                if (KeyboardShowing && !isDuplicateEvent)
                    ToggleKeyboard();
                return;
            }

            if (KeyboardShowing)
            {
                // Recomputes the shift for the newly focused field while the keyboard stays up.
                InvalidateArrange();
            }
            else
            {
                if (PhysicalKeyboardPresent)
                {
                    if (!_physicalKeyboardPresentLogged)
                    {
                        App.Logger.LogInformation($"Physical keyboard is present: {e.KeyboardDevice} Type: {App.JuniperHardwareType} Last touch event: {LastTouchEvent:HH:mm:ss.fff}");
                        _physicalKeyboardPresentLogged = true;
                    }
                    
                    // Don't show the touch keyboard if no touch event was seen recently.
                    
                    // The only caveat with this is if a Mesa keyboard opens, use this work around to open touch keyboard manually.
                    if (App.JuniperHardwareType.IsMesa())
                        return;
                    
                    // Reached only when a physical keyboard is reported. The touch keyboard still
                    // opens if recent touches suggest touch use.
                    if (!IsTouchKeyboardLikelyNeeded)
                        return;
                }
                
                App.Logger.LogDebug($"Manually showing the touch keyboard when {e.NewFocus} received focus. Last touch event: {LastTouchEvent:HH:mm:ss.fff}");
                ShowTouchKeyboard(); // manual call when focusing an updated input control
            }
        }

        private DateTime _physicalKeyboardConfirmed;
        
        /// <summary>
        /// This property determines if a physical keyboard is not available and the touch keyboard should be activated.
        /// </summary>
        public bool PhysicalKeyboardPresent
        {
            get
            {
                // Only false is ever cached, and only after the WinRT check threw and WMI found no
                // keyboards. From then on no check runs again.
                if (_physicalKeyboardPresent == false) return false;

                try
                {
                    // A zero result here is not cached, so it is checked again on every read.
                    if (new KeyboardCapabilities().KeyboardPresent < 1)
                        return false;
                }
                catch (Exception e)
                {
                    App.Logger.LogError(e, e.Message);
                    
                    // If WMI also fails, GetKeyboardCount returns 1. A double failure therefore
                    // falls through to the checks below.
                    if (GetKeyboardCount() == 0)
                    {
                        _physicalKeyboardPresent = false;
                        return false;
                    }
                }
                
                // This logic was originally added to the Mesa.  The Mesa will falsely identify keyboards that are not there
                // after waking from hibernate.  The touch keyboard would be shown over the keyboard status, a dialog which
                // happens until reboot to generate an inscan request.  Windows Devices won't pick up the changes but a request to the driver, Microsoft's driver, dealing with
                // keys appear to pick up these false positives.
                if (App.JuniperHardwareType.IsMesa())
                {
                    if (!_mesa2KeyboardCount.HasValue)
                    {
                        // The count is taken once per decorator instance, so keyboards attached or
                        // removed later are not seen on this path.
                        _mesa2KeyboardCount = GetKeyboardCount();
                    }
                
                    // On these devices up to 3 reported keyboards count as no physical keyboard.
                    // This includes the WMI failure default of 1.
                    if (_mesa2KeyboardCount <= 3)
                    {
                        return false;
                    }
                
                    if (App.JuniperHardwareType == JuniperHardwareType.Mesa3)
                    {
                        // Use this behavior recognized in some Mesa3 test cases.  Maybe consider if this event should result in a keyboard or not.
                        if (_mesa2KeyboardCount == 4)
                        {
                            App.Logger.LogDebug("Sometimes the Mesa 3 presents 4 keyboards.  TODO: determine if we should consider a physical keyboard present in this case");
                            return false;
                        }
                    }
                }
                
                return true;
            }
        }

        private static int GetKeyboardCount()
        {
            App.Logger.LogDebug("Fetching keyboard count");
            int keyboardCount = 0;
            try
            {
                //This API doesn't allow us to distinguish between a hardware keyboard and an on-screen keyboard. Trying to use this to detecting a removed keyboard crashes on Win10 pro HW version 1934 which has a hardware key board attached.
                var searcher = new System.Management.ManagementObjectSearcher("Select Name from Win32_Keyboard");
                foreach (var obj in searcher.Get())
                {
                    //this seems to be all that's available to distinguish a soft keyboard but is not reliable from what we see
                    var name = obj.GetPropertyValue("Name") as string;
                    // Only entries with a non-blank Name are counted.
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        App.Logger.LogDebug("Attached keyboard name: " + name);
                        keyboardCount++;
                    }
                }
            }
            catch (Exception e)
            {
                App.Logger.LogError(e, e.Message);
                // Returns 1 rather than 0 so a failed query is not read as having no keyboard.
                return 1; // allow a physical keyboard with the default of 1
            }

            return keyboardCount;
        }

        private static bool IsSupportedTouchKeyboardInputItem(IInputElement inputElement)
        {
            // Null, non-focusable or disabled elements, and elements without keyboard focus inside
            // them, never get the keyboard.
            if (inputElement == null) return false;
            if (!inputElement.Focusable) return false;
            if (!inputElement.IsEnabled) return false;
            if (!inputElement.IsKeyboardFocusWithin) return false;
            
            switch (inputElement)
            {
                case TextBoxBase tbx:
                    // (the check that kept the touch keyboard from Number traits of an Angle value type is
                    // left out: no number value type Angle exists in this model)
                    return !tbx.IsReadOnly;
                case DevExpress.Xpf.Editors.TextEditBase editBase:
                    return !editBase.IsReadOnly; // if control is read-only or insensitive, it is not a supported type for keyboard input
                case PasswordBox:
                    return true;
                case ComboBox comboBox: // only handling if editable
                    if (comboBox.IsEditable) return true; 
                    // A non-editable ComboBox falls through to the final false.
                    break;
                default:
                    return false;
            }

            return false;
        }

        public event EventHandler<KeyboardShowingChangedEventArgs> KeyboardShowingChanged;

        private void HandleTouchKeyboardShowing(Window occludedWindow, Rect occludedRect)
        {
            App.Logger.LogDebug($"Keyboard showing {Keyboard.FocusedElement}" + $" Shift: {_currentShift}");
            KeyboardShowing = true;
            // The args carry the shift from before this show. A subscriber that sets Handled skips
            // the force-hide check and the layout update, but KeyboardShowing is already true.
            var args = new KeyboardShowingChangedEventArgs(occludedRect, _currentShift, true);
            KeyboardShowingChanged?.Invoke(this, args);
            if (args.Handled) return;
            
            // ReSharper disable once PossibleUnintendedReferenceComparison
            //This section users a stopwatch to prevent an infinite loop occurring if base.InvalidateArrange isn't invalidated properly
            // however this doesn't seem to be prevented in every scenario, so this seems to be intended to catch this scenario and force the keyboard hide
            // 800ms provides enough time minimize keyboard "flickering" from TabTip.exe, as toggling visibility can be up to 500ms behind displaying/hiding
            // a keyboard.  This essentially allows Hide and Show method to be executed in quick succession without sacrificing responsiveness of the keyboard.
            if (!IsSupportedTouchKeyboardInputItem(Keyboard.FocusedElement) && Math.Abs(_currentShift) < double.Epsilon)
            {
                // The hide is forced once per focused element. The same element is forced again
                // only within 800 ms of the last forced hide and only when it is MainWindow.Main;
                // otherwise the show is left alone.
                if (!ReferenceEquals(_lastForceHide, Keyboard.FocusedElement)
                    || (_lastForceHideTime.ElapsedMilliseconds < 800
                        && Keyboard.FocusedElement == MainWindow.Main)) // perhaps this is related to sharing the same instance of the decorator with all windows.  MainWindow by default most likely also has a keyboard focus and is meant to flush out abnormal scenarios
                {
                    App.Logger.LogDebug("Forcing keyboard hide because focusedelement does not need it");
                    _lastForceHide = Keyboard.FocusedElement;
                    _lastForceHideTime.Restart();
                    ToggleKeyboard();
                    return;
                }

                App.Logger.LogDebug("Keyboard was already forced hidden previously");
                return;
            }

            // A supported element is now using the keyboard, so the next unsupported focus may be
            // force-hidden again.
            _lastForceHide = null;
            _occludedRect = occludedRect;
            _occludedWindow = occludedWindow;
            InvalidateArrange();
        }

        private void HandleTouchKeyboardHiding(Window occludedWindow, Rect occludedRect)
        {
            KeyboardShowing = false;
            var args = new KeyboardShowingChangedEventArgs(occludedRect, _currentShift, false);
            KeyboardShowingChanged?.Invoke(this, args);
            if (args.Handled) return;
            
            _occludedRect = occludedRect;
            _occludedWindow = occludedWindow;
            InvalidateArrange();

            // The first hide while a password field has focus shows the keyboard again. A second
            // hide lets it stay hidden and restarts the cycle.
            if (Keyboard.FocusedElement is PasswordBoxEdit || Keyboard.FocusedElement is PasswordBox)
            {
                if (!_autoReshowPasswordKeyboard)
                {
                    ShowTouchKeyboard();  // re-show the touch keyboard in this case because the user has clicked on it twice to hide it, but this case it is impossible to select the field if the keyboard is hidden
                    _autoReshowPasswordKeyboard = true;
                    return;
                }
                
                // this means that we've received a second hiding event, so the user would've seen the keyboard flickering up and down, start the cycle over in the next focus to occurr.
                _autoReshowPasswordKeyboard = false;
                return;
            }

            // A hide while anything else has focus restarts the cycle for the next password field.
            _autoReshowPasswordKeyboard = false; // continuing the whole lifecycle where user will experience keyboard flickering
        }

        private bool _autoReshowPasswordKeyboard = false;
        private IInputElement _lastForceHide;
        private readonly Stopwatch _lastForceHideTime = new Stopwatch();

        [ComImport]
        [Guid("37c994e7-432b-4834-a2f7-dce1f13b834b")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ITipInvocation
        {
            /// <summary>
            /// Flips the touch keyboard's visibility and returns no resulting state.
            /// </summary>
            void Toggle(IntPtr hwnd);
        }
    }

    /// <summary>
    /// Setting Handled in a KeyboardShowingChanged handler makes the decorator skip its own layout
    /// update for that change.
    /// </summary>
    public class KeyboardShowingChangedEventArgs : HandledEventArgs
    {
        public KeyboardShowingChangedEventArgs(Rect occludedRect, double currentShift, bool isShowing)
        {
            OccludedRect = occludedRect;
            CurrentShift = currentShift;
            IsShowing = isShowing;
        }

        public Rect OccludedRect { get; }
        public double CurrentShift { get; }
        public bool IsShowing { get; }
    }
}
