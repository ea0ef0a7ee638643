/*
 * Directions an AB line can run, each naming its start and end corners.
 */
namespace GARRINIX;

public enum ABLineOrientation
{
	BottomLeftToTopLeft,
	BottomLeftToBottomRight,
	TopLeftToBottomLeft,
	TopLeftToTopRight,
	TopRightToTopLeft,
	TopRightToBottomRight,
	BottomRightToTopRight,
	BottomRightToBottomLeft
}
