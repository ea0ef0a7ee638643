// Stand-in for InputSimulatorStandard: the keyboard simulator the number pad views call. It
// raises no real input here; the members are enough for the desktop program to compile.
namespace InputSimulatorStandard.Native
{
    public enum VirtualKeyCode : ushort
    {
        BACK = 0x08,
        RETURN = 0x0D,
        PRIOR = 0x21,
        NEXT = 0x22,
        DELETE = 0x2E,
        VK_N = 0x4E,
        VK_Y = 0x59,
        NUMPAD0 = 0x60,
        NUMPAD1 = 0x61,
        NUMPAD2 = 0x62,
        NUMPAD3 = 0x63,
        NUMPAD4 = 0x64,
        NUMPAD5 = 0x65,
        NUMPAD6 = 0x66,
        NUMPAD7 = 0x67,
        NUMPAD8 = 0x68,
        NUMPAD9 = 0x69,
        ADD = 0x6B,
        SUBTRACT = 0x6D,
        DECIMAL = 0x6E,
        MEDIA_PREV_TRACK = 0xB1
    }
}

namespace InputSimulatorStandard
{
    using InputSimulatorStandard.Native;

    public interface IKeyboardSimulator
    {
        IKeyboardSimulator KeyDown(VirtualKeyCode keyCode);
        IKeyboardSimulator KeyPress(VirtualKeyCode keyCode);
        IKeyboardSimulator TextEntry(string text);
    }

    /// <summary>Records the keys it is asked to send; no input reaches the system here.</summary>
    public class KeyboardSimulator : IKeyboardSimulator
    {
        public List<string> Sent { get; } = new();
        public IKeyboardSimulator KeyDown(VirtualKeyCode keyCode) { Sent.Add(keyCode.ToString()); return this; }
        public IKeyboardSimulator KeyPress(VirtualKeyCode keyCode) { Sent.Add(keyCode.ToString()); return this; }
        public IKeyboardSimulator TextEntry(string text) { Sent.Add(text); return this; }
    }

    public class InputSimulator
    {
        public IKeyboardSimulator Keyboard { get; } = new KeyboardSimulator();
    }
}
