using DorneBex.Core.Units;
using ProjNet.CoordinateSystems;
using Unit = DorneBex.Core.Units.Unit;

namespace Galsanex.Data;

/// <summary>
/// Adapts a ProjNET IUnit to the Unit base class for table display.
/// </summary>
public class ProjUnitWrapper : Unit
{
    /// <summary>
    /// The wrapped ProjNET unit.
    /// </summary>
    public IUnit ProjUnit { get; }

    /// <summary>
    /// Creates a new wrapper around a ProjNET unit.
    /// </summary>
    public ProjUnitWrapper(IUnit projUnit)
        : base(projUnit.Name,
               GetShortDisplayUnit(projUnit),
               projUnit.Name,
               Array.Empty<UnitConverter>())
    {
        ProjUnit = projUnit;
    }

    /// <summary>
    /// US feet and degrees get fixed labels ahead of any abbreviation; otherwise the fallback runs
    /// abbreviation, alias, then name, with empty strings skipped.
    /// </summary>
    private static string GetShortDisplayUnit(IUnit projUnit)
    {
        // Check for US Foot
        if (projUnit.AuthorityCode == GeometryMeasurements.UsFoot.AuthorityCode)
        {
            return "USft";
        }

        // Check for Degrees
        if (projUnit.AuthorityCode == GeometryMeasurements.Degrees.AuthorityCode ||
            projUnit.Name == GeometryMeasurements.Degrees.Name)
        {
            // Matching by name as well catches a degree unit lacking the expected authority code.
            return Unit.Degrees.ShortDisplay;
        }

        // Check if there is an abbreviation
        if (!string.IsNullOrEmpty(projUnit.Abbreviation))
        {
            return projUnit.Abbreviation;
        }

        if (!string.IsNullOrEmpty(projUnit.Alias))
        {
            return projUnit.Alias;
        }

        return projUnit.Name;
    }
}
