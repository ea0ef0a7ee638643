/*
 * Shows an on-screen number pad and turns both its button clicks and physical key presses into
 * NumPadKey values. Keyboard input goes through ToNumPadKey and HandleKey to the bound Command. A
 * button click first raises KeyPressed; if no handler marks it handled, the key is either typed
 * into the focused element through InputSimulator or passed to the Command. When CustomNumericKeys
 * holds more than two entries, the second custom button becomes a toggle, and CustomKeysVisible
 * decides whether the digit buttons carry digits or custom keys, whose CommandParameter values are
 * rewritten in place. Changes to CustomNumericKeys, DisabledKeys or the toggle all go through
 * InvalidateKeys, which on the UI thread first rewrites labels and parameters and then recomputes
 * which buttons are enabled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using InputSimulatorStandard;
using InputSimulatorStandard.Native;
using Galsanex.Storage.Model.MetaData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Galsanex.ViewModel;
using Galsanex.Wpf.Properties;

namespace Galsanex.Wpf.Views;

public partial class NumPadView : UserControl
{
    /// <summary>
    /// Executed with the NumPadKey as parameter for keyboard presses, and for button clicks when
    /// SimulateInput is off. When it is null, key presses are neither executed nor marked handled.
    /// </summary>
    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(NumPadView), new PropertyMetadata(null));

    /// <summary>
    /// Replacing this collection, or adding and removing items in it, refreshes the buttons through
    /// OnDependencyPropertyChanged and OnDisabledCollectionChanged.
    /// </summary>
    public static readonly DependencyProperty DisabledKeysProperty =
        DependencyProperty.Register(nameof(DisabledKeys), typeof(ObservableCollection<NumPadKey>), typeof(NumPadView),
            new PropertyMetadata(null, OnDependencyPropertyChanged));

    /// <summary>
    /// When true, a button click sends keystrokes or text through the input simulator instead of
    /// executing Command.
    /// </summary>
    public static readonly DependencyProperty SimulateInputProperty =
        DependencyProperty.Register(nameof(SimulateInput), typeof(bool), typeof(NumPadView), new PropertyMetadata(false));

    /// <summary>
    /// InvalidateCustomKeys sets this through SetCurrentValue while Custom2 acts as the toggle, and
    /// clears it again when there are two or fewer custom keys.
    /// </summary>
    public static readonly DependencyProperty Custom2ForegroundProperty =
        DependencyProperty.Register(nameof(Custom2Foreground), typeof(Brush), typeof(NumPadView), new PropertyMetadata(Brushes.White));

    public static readonly DependencyProperty Custom1ForegroundProperty =
        DependencyProperty.Register(nameof(Custom1Foreground), typeof(Brush), typeof(NumPadView), new PropertyMetadata(Brushes.White));

    /// <summary>
    /// The entry count picks the layout: null or empty shows No/Yes, one or two entries are plain
    /// labels, and three or more turn Custom2 into a toggle. Only assigning a new list triggers a
    /// refresh, because edits inside the list are not observed.
    /// </summary>
    public static readonly DependencyProperty CustomNumericKeysProperty =
        DependencyProperty.Register(nameof(CustomNumericKeys), typeof(IList<CustomKey>), typeof(NumPadView),
            new PropertyMetadata(null, OnDependencyPropertyChanged));

    /// <summary>
    /// Used only when SimulateInput is true, to send key presses or text to whatever has keyboard
    /// focus.
    /// </summary>
    private readonly InputSimulator _simulator = new InputSimulator();
    private Brush _darkBackground;

    public NumPadView()
    {
        InitializeComponent();

        // Focusing waits for Loaded, because an element that is not yet in a visual tree cannot
        // take keyboard focus.
        Loaded += OnLoad;
    }

    public IList<CustomKey> CustomNumericKeys
    {
        get => (IList<CustomKey>)GetValue(CustomNumericKeysProperty);
        set => SetValue(CustomNumericKeysProperty, value);
    }

    public Brush Custom1Foreground
    {
        get => (Brush)GetValue(Custom1ForegroundProperty);
        set => SetValue(Custom1ForegroundProperty, value);
    }

    public Brush Custom2Foreground
    {
        get => (Brush)GetValue(Custom2ForegroundProperty);
        set => SetValue(Custom2ForegroundProperty, value);
    }

    public bool SimulateInput
    {
        get => (bool)GetValue(SimulateInputProperty);
        set => SetValue(SimulateInputProperty, value);
    }

    /// <summary>
    ///     key is the CommandParameter (NumPadKey)
    /// </summary>
    public ICommand Command
    {
        get => (ICommand)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public ObservableCollection<NumPadKey> DisabledKeys
    {
        get => (ObservableCollection<NumPadKey>)GetValue(DisabledKeysProperty);
        set => SetValue(DisabledKeysProperty, value);
    }

    /// <summary>
    /// Created lazily on first read: black at alpha 0x78 (120 of 255), a semi-transparent dark
    /// brush.
    /// </summary>
    protected Brush DarkBackground => _darkBackground ??= new SolidColorBrush(Color.FromArgb(0x78, 0x00, 0x00, 0x00));

    /// <summary>
    /// A plain property, so setting it directly does not refresh the buttons.
    /// ToggleCustomKeysVisibility flips it and then calls InvalidateKeys.
    /// </summary>
    public bool CustomKeysVisible { get; set; }

    private void OnLoad(object sender, RoutedEventArgs e)
    {
        // Focus the first button when it is enabled.
        foreach (ButtonBase b in KeypadGrid.Children.OfType<ButtonBase>())
        {
            // Only the first ButtonBase in KeypadGrid is considered, because both branches break.
            // If that button is disabled, nothing gets focus.
            if (!b.IsEnabled)
            {
                break;
            }

            b.Focus();
            break;
        }
    }

    protected override async void OnKeyDown(KeyEventArgs e)
    {
        // The method is async void so it can await the command. base.OnKeyDown therefore runs only
        // after the awaited command finishes, not at once.
        await HandleKey(e);

        base.OnKeyDown(e);
    }

    public async Task HandleKey(KeyEventArgs e)
    {
        // Keys that map to nothing return without touching e.Handled, so they keep routing
        // normally.
        NumPadKey? key = ToNumPadKey(e);

        // A minus keypress stands for the first custom key when that key is "-".
        if (key == null && IsNegateKeyPress(e))
        {
            key = NumPadKey.Custom1;
        }

        if (key != null)
        {
            await HandleKey(key.Value, e);
        }
    }

    /// <summary>
    /// True only for Subtract or OemMinus when Custom1 is not disabled and the first custom key
    /// displays exactly "-". For example, ["-", "A"] turns a minus press into Custom1, while ["+"]
    /// or an empty list leaves the press unmapped.
    /// </summary>
    private bool IsNegateKeyPress(KeyEventArgs e)
    {
        if (e.Key != Key.Subtract && e.Key != Key.OemMinus)
        {
            return false;
        }

        if (DisabledKeys?.Contains(NumPadKey.Custom1) == true)
        {
            return false;
        }

        IList<CustomKey> keys = CustomNumericKeys;
        return keys != null && keys.Count > 0 && CustomNumericKeys[0].DisplayKey == "-";
    }

    /// <summary>
    /// Main-row and numpad digits map to the same value, and unlisted keys yield null.
    /// </summary>
    public static NumPadKey? ToNumPadKey(KeyEventArgs e)
    {
        NumPadKey? key = null;

        switch (e.Key)
        {
            case Key.NumPad0:
            case Key.D0:
                key = NumPadKey.Num0;
                break;
            case Key.NumPad1:
            case Key.D1:
                key = NumPadKey.Num1;
                break;
            case Key.NumPad2:
            case Key.D2:
                key = NumPadKey.Num2;
                break;
            case Key.NumPad3:
            case Key.D3:
                key = NumPadKey.Num3;
                break;
            case Key.NumPad4:
            case Key.D4:
                key = NumPadKey.Num4;
                break;
            case Key.NumPad5:
            case Key.D5:
                key = NumPadKey.Num5;
                break;
            case Key.NumPad6:
            case Key.D6:
                key = NumPadKey.Num6;
                break;
            case Key.NumPad7:
            case Key.D7:
                key = NumPadKey.Num7;
                break;
            case Key.NumPad8:
            case Key.D8:
                key = NumPadKey.Num8;
                break;
            case Key.NumPad9:
            case Key.D9:
                key = NumPadKey.Num9;
                break;
            case Key.Cancel:
            case Key.Clear:
            case Key.Delete:
            case Key.OemClear:
                key = NumPadKey.Delete;
                break;
            case Key.Back:
                key = NumPadKey.BackSpace;
                break;
            case Key.Tab:
            case Key.PageDown:
                // Shift+Tab or Shift+PageDown moves back and the plain key moves forward.
                // Keyboard.Modifiers is read at the moment of mapping, not taken from e.
                key = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? NumPadKey.Prev : NumPadKey.Next;
                break;
            case Key.PageUp:
            case Key.Left:
                key = NumPadKey.Prev;
                break;
            case Key.Right:
                key = NumPadKey.Next;
                break;
            case Key.Return:
                key = NumPadKey.Skip;
                break;
            case Key.Add:
            case Key.OemPlus:
                key = NumPadKey.Add;
                break;
            case Key.Decimal:
            case Key.OemPeriod:
                key = NumPadKey.Decimal;
                break;
            case Key.OemComma:
                // A comma counts as the decimal key only when the current culture or the UI
                // culture uses "," as its separator, as de-DE does. Under en-US it maps to
                // nothing.
                if (CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == "," || CultureInfo.CurrentUICulture.NumberFormat.NumberDecimalSeparator == ",")
                {
                    key = NumPadKey.Decimal;
                }

                break;
        }

        return key;
    }

    private static void OnDependencyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var view = (NumPadView)d;

        if (e.Property == DisabledKeysProperty)
        {
            // ObservableCollection implements INotifyCollectionChanged, so these casts hold, and a
            // null value stays null.
            view.OnDisabledKeysPropertyChanged((INotifyCollectionChanged)e.OldValue, (INotifyCollectionChanged)e.NewValue);
        }
        else if (e.Property == CustomNumericKeysProperty)
        {
            view.InvalidateKeys();
        }
    }

    /// <summary>
    /// Moves the CollectionChanged subscription from the old collection to the new one, so only the
    /// bound collection triggers refreshes from then on.
    /// </summary>
    private void OnDisabledKeysPropertyChanged(INotifyCollectionChanged oldValue, INotifyCollectionChanged newValue)
    {
        if (oldValue != null)
        {
            oldValue.CollectionChanged -= OnDisabledCollectionChanged;
        }

        if (newValue != null)
        {
            newValue.CollectionChanged += OnDisabledCollectionChanged;
        }

        InvalidateKeys();
    }

    private void InvalidateKeys()
    {
        // The refresh is queued on the UI thread rather than run inside the caller. Custom keys go
        // first because they rewrite the buttons' CommandParameter values, which
        // InvalidateDisabledKeys then checks against DisabledKeys.
        System.Mvvm.Current.BeginInvokeOnUI(() =>
        {
            InvalidateCustomKeys();
            InvalidateDisabledKeys();
        });
    }

    private void InvalidateCustomKeys()
    {
        // Update the custom keys
        if (CustomNumericKeys == null || CustomNumericKeys.Count == 0)
        {
            Custom1TextBlock.Text = StringResources.NumPad_No;
            Custom2TextBlock.Text = StringResources.NumPad_Yes;
        }
        else if (CustomNumericKeys.Count == 1)
        {
            Custom1TextBlock.Text = CustomNumericKeys[0].DisplayKey;
            Custom2TextBlock.Text = string.Empty;
        }
        else if (CustomNumericKeys.Count == 2)
        {
            Custom1TextBlock.Text = CustomNumericKeys[0].DisplayKey;
            Custom2TextBlock.Text = CustomNumericKeys[1].DisplayKey;
        }
        else if (CustomNumericKeys.Count == 3)
        {
            Custom1TextBlock.Text = CustomNumericKeys[0].DisplayKey;

            if (CustomKeysVisible)
            {
                Custom2TextBlock.Text = StringResources.NumPad_Numbers;
            }
            else
            {
                // Only the first character of each DisplayKey is shown, and a char plus a string
                // concatenates, so this builds text such as "A B". An empty DisplayKey here throws
                // IndexOutOfRangeException.
                Custom2TextBlock.Text = CustomNumericKeys[1].DisplayKey[0] + " " + CustomNumericKeys[2].DisplayKey[0];
            }
        }
        else
        {
            // With four or more keys, only entries 1 to 3 appear in this summary; later entries
            // show only on the digit buttons.
            Custom1TextBlock.Text = CustomNumericKeys[0].DisplayKey;

            if (CustomKeysVisible)
            {
                Custom2TextBlock.Text = StringResources.NumPad_Numbers;
            }
            else
            {
                Custom2TextBlock.Text = CustomNumericKeys[1].DisplayKey[0] + " " + CustomNumericKeys[2].DisplayKey[0] + " " + CustomNumericKeys[3].DisplayKey[0];
            }
        }

        // Style them appropriately
        if (CustomNumericKeys == null || CustomNumericKeys.Count <= 2)
        {
            Custom1Button.SetCurrentValue(BackgroundProperty, Brushes.Transparent);
            Custom2Button.SetCurrentValue(BackgroundProperty, Brushes.Transparent);
            ClearValue(Custom2ForegroundProperty);
            Custom2Button.CommandParameter = NumPadKey.Custom2;
        }
        else
        {
            Custom1Button.SetCurrentValue(BackgroundProperty, Brushes.Transparent);

            // The toggle's look shows its state: a white background with theme text while custom
            // keys are hidden, and the darkest theme brush with white text while they are shown.
            if (!CustomKeysVisible)
            {
                Custom2Button.SetCurrentValue(BackgroundProperty, Brushes.White);
                SetCurrentValue(Custom2ForegroundProperty, ResourceKeys.GetThemeBrush(this));
            }
            else
            {
                Custom2Button.SetCurrentValue(BackgroundProperty, ResourceKeys.GetDarkestThemeBrush(this));
                SetCurrentValue(Custom2ForegroundProperty, Brushes.White);
            }

            // From here on Custom2 sends no key of its own, and OnButtonClick treats ToggleCustom
            // as a switch.
            Custom2Button.CommandParameter = NumPadKey.ToggleCustom;
        }

        // Update the alphabetical key content and command value
        if (CustomNumericKeys != null && CustomNumericKeys.Count > 2)
        {
            // Each button's current parameter goes through GetTargetParameter. Digits become
            // Custom1+n when the keys are shown, and Custom1+n turn back into digits when they are
            // hidden. Buttons whose value does not change keep their label.
            foreach (ButtonBase btn in KeypadGrid.Children.OfType<ButtonBase>())
            {
                if (btn.CommandParameter is NumPadKey key)
                {
                    NumPadKey mapped = GetTargetParameter(key);

                    if (mapped != key)
                    {
                        btn.CommandParameter = mapped;

                        if (btn.Content is TextBlock text)
                        {
                            text.Text = CustomKeysVisible ? GetCustomKey(mapped).DisplayKey : mapped.ToDisplayText();
                        }
                    }
                }
            }
        }
    }

    private CustomKey GetCustomKey(NumPadKey customKey)
    {
        // Custom1 maps to index 0 and Custom1+3 to index 3. Any value below Custom1 gives null,
        // which OnButtonClick uses to skip text entry. The index is not checked against the list
        // length.
        var i = (int)customKey;

        if (i >= (int)NumPadKey.Custom1)
        {
            int index = i - (int)NumPadKey.Custom1;
            return CustomNumericKeys[index];
        }

        return null;
    }

    private NumPadKey GetTargetParameter(NumPadKey current)
    {
        // Derives a button's parameter for the current toggle state from its current value, so it
        // works in both directions. While shown, digit n (1 to 9) becomes Custom1+n if the list
        // has more than n entries, and 0 becomes Custom1+10 if it has more than ten. With four
        // entries, 3 becomes Custom1+3 but 4 stays 4.
        var k = (int)current;

        if (!CustomKeysVisible)
        {
            // Reverse mapping when the custom keys are hidden: Negate+1 .. Negate+9 go back to
            // the digit with the same offset and Negate+10 to Key0. Negate itself is excluded so
            // the first custom key keeps its value.
            if (k > (int)NumPadKey.Custom1 && k < (int)NumPadKey.Custom1 + 11)
            {
                // Example: Custom1+4 gives offset 4 and so the value 4, while Custom1+10 gives 10
                // % 10 = 0. This treats NumPadKey values 0 to 9 as the digits.
                return (NumPadKey)(((int)current - (int)NumPadKey.Custom1) % 10);
            }

            return current;
        }

        if (k <= 9)
        {
            if (current == NumPadKey.Num0)
            {
                // Key0 follows Key9, as custom index 10.
                if (CustomNumericKeys.Count > 10)
                {
                    return (NumPadKey)(10 + (int)NumPadKey.Custom1);
                }
            }
            else
            {
                if (CustomNumericKeys.Count > k)
                {
                    return (NumPadKey)((int)current + (int)NumPadKey.Custom1);
                }
            }
        }

        return current;
    }

    private void InvalidateDisabledKeys()
    {
        // A null DisabledKeys counts as an empty list. Buttons without a NumPadKey parameter are
        // always enabled. A Custom button standing in for Yes or No is disabled when that key is
        // listed.
        IList<NumPadKey> disabled = DisabledKeys ?? (IList<NumPadKey>)new List<NumPadKey>();

        foreach (ButtonBase btn in KeypadGrid.Children.OfType<ButtonBase>())
        {
            var isEnabled = true;

            if (btn.CommandParameter is NumPadKey commandParam)
            {
                if (IsYesKey(commandParam) && disabled.Contains(NumPadKey.Yes))
                {
                    isEnabled = false;
                }
                else if (IsNoKey(commandParam) && disabled.Contains(NumPadKey.No))
                {
                    isEnabled = false;
                }
                else if (disabled.Contains(commandParam))
                {
                    isEnabled = false;
                }
                else if (CustomKeysVisible && (int)commandParam < (int)NumPadKey.Custom1 && commandParam != NumPadKey.Skip && commandParam != NumPadKey.ToggleCustom)
                {
                    isEnabled = false;
                }
            }

            btn.SetCurrentValue(IsEnabledProperty, isEnabled);
        }
    }

    private void OnDisabledCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        InvalidateKeys();
    }

    private async void OnButtonClick(object sender, RoutedEventArgs e)
    {
        var btn = (ButtonBase)sender;
        // The key is read before any toggle, and InvalidateKeys only queues its work, so rewriting
        // button parameters cannot change the key sent for this click.
        var key = (NumPadKey)btn.CommandParameter;

        if (key == NumPadKey.ToggleCustom)
        {
            ToggleCustomKeysVisibility();
            return;
        }

        // No/Yes substitution follows IsNoKey and IsYesKey, so it applies only while too few
        // custom keys exist to fill these buttons.
        if (IsNoKey(key))
        {
            key = NumPadKey.No;
        }
        else if (IsYesKey(key))
        {
            key = NumPadKey.Yes;
        }

        // After a custom key is pressed, return to the numbers
        if (CustomKeysVisible && (int)key > (int)NumPadKey.Custom1)
        {
            // Custom1 itself does not switch back; only Custom1+1 and later do, which are the keys
            // that replaced a digit.
            ToggleCustomKeysVisibility();
        }

        NumPadKeyEventArgs numPadKeyEvent = new NumPadKeyEventArgs(key, e.RoutedEvent, e.Source);
        RaiseNumPadKeyPressed(numPadKeyEvent);

        // A KeyPressed handler that sets Handled stops both simulated input and the command.
        if (numPadKeyEvent.Handled)
        {
            return;
        }

        if (SimulateInput)
        {
            // A key with a virtual-key code is pressed as that key. Custom keys have no code and
            // are typed as their DisplayKey text, so Custom1+2 with entry "B" enters "B". A key
            // with neither does nothing, but the click is still marked handled.
            VirtualKeyCode? vkey = ToVirtualKey(key);

            if (vkey != null)
            {
                _simulator.Keyboard.KeyPress(vkey.Value);
            }
            else
            {
                CustomKey customKey = GetCustomKey(key);

                if (customKey != null)
                {
                    _simulator.Keyboard.TextEntry(customKey.DisplayKey);
                }
            }

            e.Handled = true;
        }
        else
        {
            // This path leaves the click's Handled flag unchanged, and nothing happens if Command
            // is null.
            await HandleKey(key);
        }
    }

    private void ToggleCustomKeysVisibility()
    {
        CustomKeysVisible = !CustomKeysVisible;
        InvalidateKeys();
    }

    private bool IsYesKey(NumPadKey key)
    {
        // Custom2 stands in for Yes while fewer than two custom keys exist. With exactly one entry
        // its label is empty, yet a click still sends Yes.
        return key == NumPadKey.Custom2 && (CustomNumericKeys == null || CustomNumericKeys.Count < 2);
    }

    private bool IsNoKey(NumPadKey key)
    {
        // Custom1 stands in for No only when the list is null or empty.
        return key == NumPadKey.Custom1 && (CustomNumericKeys == null || CustomNumericKeys.Count < 1);
    }

    public event EventHandler<NumPadKeyEventArgs> KeyPressed;

    public VirtualKeyCode? ToVirtualKey(NumPadKey key)
    {
        // Custom keys and any unlisted key return null, which OnButtonClick takes as the cue to
        // try text entry instead. Prev maps to PRIOR (Page Up), and both PageDown and Next map to
        // NEXT (Page Down).
        switch (key)
        {
            case NumPadKey.Num0:
                return VirtualKeyCode.NUMPAD0;
            case NumPadKey.Num1:
                return VirtualKeyCode.NUMPAD1;
            case NumPadKey.Num2:
                return VirtualKeyCode.NUMPAD2;
            case NumPadKey.Num3:
                return VirtualKeyCode.NUMPAD3;
            case NumPadKey.Num4:
                return VirtualKeyCode.NUMPAD4;
            case NumPadKey.Num5:
                return VirtualKeyCode.NUMPAD5;
            case NumPadKey.Num6:
                return VirtualKeyCode.NUMPAD6;
            case NumPadKey.Num7:
                return VirtualKeyCode.NUMPAD7;
            case NumPadKey.Num8:
                return VirtualKeyCode.NUMPAD8;
            case NumPadKey.Num9:
                return VirtualKeyCode.NUMPAD9;
            case NumPadKey.Prev:
                return VirtualKeyCode.PRIOR;
            case NumPadKey.PageDown:
                return VirtualKeyCode.NEXT;
            case NumPadKey.Add:
                return VirtualKeyCode.ADD;
            case NumPadKey.Remove:
                return VirtualKeyCode.SUBTRACT;
            case NumPadKey.Skip:
                return VirtualKeyCode.RETURN;
            case NumPadKey.Delete:
                return VirtualKeyCode.DELETE;
            case NumPadKey.Yes:
                return VirtualKeyCode.VK_Y;
            case NumPadKey.No:
                return VirtualKeyCode.VK_N;
            case NumPadKey.Next:
                return VirtualKeyCode.NEXT;
            case NumPadKey.BackSpace:
                return VirtualKeyCode.BACK;
            case NumPadKey.Decimal:
                return VirtualKeyCode.DECIMAL;
        }

        return null;
    }

    private async Task HandleKey(NumPadKey key, KeyEventArgs e = null)
    {
        // The keyboard event is marked handled only when a Command exists, so without one the
        // press keeps routing. The flag is set before the await, so it is already in place while
        // the event is still being routed.
        if (e != null && Command != null)
        {
            e.Handled = true;
        }

        if (Command != null)
        {
            await Command.ExecuteAsync(key);
        }
    }

    protected virtual void RaiseNumPadKeyPressed(NumPadKeyEventArgs e)
    {
        // Handlers run synchronously and may set Handled on e, which OnButtonClick checks right
        // after this returns.
        KeyPressed?.Invoke(this, e);
    }
}
