/*
 * Says whether a record count is exact or only a lower bound.
 */
namespace Galsanex.ViewModel
{
    public enum RecordCountAccuracy
    {
        Exact,
        AtLeast
    }
}
