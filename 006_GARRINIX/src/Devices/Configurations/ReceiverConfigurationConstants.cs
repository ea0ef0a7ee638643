/*
 * Enums that describe configuration entries: what kind of control a parameter is, what keyboard
 * style its input uses, and what a button part does.
 */
using System.Text;

namespace GARRINIX.Devices.Configurations
{
    /// <summary>
    /// Values are implicit, running from StringEntry at 0 to Terminal at 8.
    /// </summary>
    public enum ConfigurationParameterType
    {
        StringEntry,
        PickList,
        CheckBox,
        NumericEntry,
        DecimalEntry,
        Button,
        FirmwareUpdate,
        DisplayText,
        Terminal
    }

    public enum InputScope
    {
        Default,
        Ascii,
        NumbersAndPunctuation,
        Url,
        NumberPad,
        PhonePad,
        NamePhonePad,
        Email,
        DecimalPad,
        Password,
        AsciiNumPad
    }

    public enum ButtonPartPurpose
    {
        None,
        Add,
        Delete,
        Download,
        Edit,
        TakePhoto,
        QuickNote,
        Navigate,
        FindRecord,
        PanicAlert,
        BarcodeScan
    }
}
