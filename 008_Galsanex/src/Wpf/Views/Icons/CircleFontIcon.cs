/*
 * A FontIcon subtype, adding no members, that AppIconView uses when the ellipse is requested.
 */
namespace Galsanex.Wpf.Views.Icons {
    public class CircleFontIcon : FontIcon {
    }
}
