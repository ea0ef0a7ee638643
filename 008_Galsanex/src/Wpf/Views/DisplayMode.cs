/*
 * Names two view orientations, with Portrait as the default value.
 */
namespace Galsanex.Wpf.Views;

public enum DisplayMode
{
    Portrait,
    Landscape
}
