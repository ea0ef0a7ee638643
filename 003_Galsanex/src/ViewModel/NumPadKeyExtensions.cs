/*
 * Maps each numeric keypad key to its display text: digit keys become their single digit, Skip,
 * Yes and No become lowercase words, and any other value becomes its enum name.
 */
namespace Galsanex.ViewModel;

public static class NumPadKeyExtensions {
    public static string ToDisplayText(this NumPadKey key) {
        switch (key) {
            case NumPadKey.Num0:
                return "0";

            case NumPadKey.Num1:
                return "1";

            case NumPadKey.Num2:
                return "2";

            case NumPadKey.Num3:
                return "3";

            case NumPadKey.Num4:
                return "4";

            case NumPadKey.Num5:
                return "5";

            case NumPadKey.Num6:
                return "6";

            case NumPadKey.Num7:
                return "7";

            case NumPadKey.Num8:
                return "8";

            case NumPadKey.Num9:
                return "9";

            case NumPadKey.Skip:
                return "skip";

            case NumPadKey.Yes:
                return "yes";

            case NumPadKey.No:
                return "no";

            // Any other key falls back to its enum member name, so the method returns text for
            // every value instead of throwing.
            default:
                return key.ToString();
        }
    }
}
