/*
 * Names which unit section applies, with None as the default value.
 */
namespace Galsanex.ViewModel.Map.Measuring;

public enum MeasureUnitSection
{
    None,
    Length,
    Area,
    Bearing
}
