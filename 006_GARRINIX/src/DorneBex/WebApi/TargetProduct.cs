namespace DorneBex.WebApi.Shared.Models.Enums
{
    /// <summary>
    /// The products a licence or subscription is issued for.
    /// </summary>
    public enum TargetProduct
    {
        Galsanex,
        GalsanexAndroid,
        GalsanexWpf,
        Geode,
        JuniperRtk,
        Mirus,
        Rtk,
        Slipnet3,
    }
}
