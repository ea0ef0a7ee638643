/*
 * Choices for how vector tile features get an id; NotSet is 0, so an unassigned value reads as
 * NotSet.
 */
namespace Galsanex.Map;

public enum VectorTileIdConfiguration
{
    NotSet,
    NoIdFound,
    UseDefaultId,
    UseAttributeAsId
}
