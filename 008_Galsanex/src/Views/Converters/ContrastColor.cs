/*
 * Lists the five kinds of contrast color, from Text to Alternate.
 */
namespace Galsanex.Views.Converters
{
    public enum ContrastColor
    {
        Text,
        Surface,
        Icon,
        Divider,
        Alternate
    }
}
