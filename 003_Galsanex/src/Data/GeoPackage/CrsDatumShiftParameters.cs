namespace Galsanex.Data.GeoPackage
{
    /// <summary>
    /// Time-dependent Helmert (Bursa-Wolf) parameters of a datum shift: translations in metres,
    /// rotations in arc seconds, scale in parts per million, each with its yearly rate, valid at
    /// the reference epoch (decimal year).
    /// </summary>
    public record CrsDatumShiftParameters(
        double Tx, double Ty, double Tz,
        double Rx, double Ry, double Rz,
        double ScalePpm,
        double RateTx, double RateTy, double RateTz,
        double RateRx, double RateRy, double RateRz,
        double RateScalePpm,
        double ReferenceEpoch);
}
