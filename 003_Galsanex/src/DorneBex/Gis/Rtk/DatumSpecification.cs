namespace DorneBex.Gis.Rtk
{
    /// <summary>
    /// The local datum an RTK session's corrections are given in: the datum name (e.g. "NAD83",
    /// "ETRS89"), its realization (e.g. "2011", "ITRF2014") and the epoch (e.g. "2010.0").
    /// </summary>
    public record DatumSpecification(string? Datum, string? Realization, string? Epoch);
}
