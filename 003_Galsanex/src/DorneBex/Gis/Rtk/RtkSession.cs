using GARRINIX.Ntrip;

namespace DorneBex.Gis.Rtk
{
    /// <summary>
    /// A correction session of the RTK service: its stream state, the local datum its corrections
    /// are given in, and whether the corrections come from a virtual reference station.
    /// </summary>
    public sealed record RtkSession(NtripState State, DatumSpecification? DatumSpecification, bool IsVirtualRtk);
}
