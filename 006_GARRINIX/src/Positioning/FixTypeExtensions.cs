namespace GARRINIX.Positioning;

public static class FixTypeExtensions
{
    /// <summary>
    /// Short text for a fix type: "2D" and "3D" for the dimensional fixes, otherwise the member name.
    /// </summary>
    public static string ToDisplayString(this FixType fixType) => fixType switch
    {
        FixType.TwoDimensional => "2D",
        FixType.ThreeDimensional => "3D",
        _ => fixType.ToString()
    };
}
