/*
 * Pairs the coordinates of a clicked tile with a scaled click position.
 */
using GARRINIX.Geometry; using Galsanex.Data;

namespace Galsanex.ViewModel.Map;

public record TileClickInformation(TileCoordinates Coordinates,
                                   Point2D ScaledClickPosition);
