/*
 * Immutable integer X, Y and Z triple that records compare by value.
 */
namespace Galsanex.ViewModel.Map;

public record TileCoordinates(int X, int Y, int Z);
