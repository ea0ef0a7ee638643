namespace Galsanex.ViewModel;

/// <summary>
/// Values below ToggleCustom are sequential, so Num0 through Num9 map to digits 0 through 9.
/// </summary>
public enum NumPadKey
{
    Num0,
    Num1,
    Num2,
    Num3,
    Num4,
    Num5,
    Num6,
    Num7,
    Num8,
    Num9,
    Prev,
    Skip,
    Add,
    Remove,
    Enter,
    Delete,
    Yes,
    No,
    Next,
    BackSpace,
    Decimal,
    Custom1,
    Custom2,
    Custom3,
    Custom4,
    Custom5,
    Custom6,
    Custom7,
    Custom8,
    Custom9,
    Custom10,
    Custom11,
    Custom12,
    /// <summary>
    /// Fixed at 99 so it stays apart from the sequential keys if more are added.
    /// </summary>
    ToggleCustom = 99,
    // navigation and scan keys of the desktop keypad, after the fixed ToggleCustom
    Left,
    Right,
    Up,
    Down,
    PageUp,
    PageDown,
    Home,
    End,
    Space,
    BarcodeScan
}
