/*
 * Hide is 0, so an unassigned value reads as Hide.
 */
namespace Galsanex.Model;

public enum ZoomButtonDisplayOptions
{
    Hide,
    ZoomInOut,
    ZoomInOutRotate
}
