/*
 * Defines a test for whether a screen geometry falls inside a selection shape.
 */
namespace Galsanex.ViewModel.Map.GeometrySelectionTools;

public interface IMapGeometrySelection
{
    bool IsWithin(ScreenGeometryViewModel geometry);
}
