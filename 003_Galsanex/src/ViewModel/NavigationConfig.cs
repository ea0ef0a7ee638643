/*
 * Holds an immutable set of navigation tuning values: speed thresholds for GPS heading, buffer
 * window and overlap timings, a compass processing mode and an outlier-dampening flag. Instances
 * are built through the JSON constructor or taken from Default. They compare by value across all
 * six properties through Equals and the two operators.
 */
using DorneBex.Gis.Units; using GARRINIX.Units;
using Newtonsoft.Json;

namespace Galsanex.ViewModel;

public readonly struct NavigationConfig : IEquatable<NavigationConfig>
{
    /// <summary>
    /// Defaults are a 1.65 mph minimum for GPS heading, a 2.5 s window refreshed every 250 ms, a
    /// 3.2 mph override threshold, compass processing disabled and dampening on.
    /// </summary>
    public static NavigationConfig Default { get; } = new(
        new Speed() { MilesPerHour = 1.65 },
        TimeSpan.FromSeconds(2.5),
        TimeSpan.FromMilliseconds(250),
        new Speed() { MilesPerHour = 3.2 },
        CompassProcessing.Disable,
        true);

    /// <summary>
    /// Newtonsoft.Json binds each parameter by name to the matching JSON property, so renaming a
    /// parameter changes which stored value it reads.
    /// </summary>
    [JsonConstructor]
    public NavigationConfig(Speed minimumSpeedForGpsHeading,
                            TimeSpan bufferedWindowDuration,
                            TimeSpan overlappedBufferUpdateRate,
                            Speed gpsSpeedOverrideThreshold,
                            CompassProcessing compassProcessing,
                            bool applyOutlierDampening)
    {
        MinimumSpeedForGpsHeading = minimumSpeedForGpsHeading;
        BufferedWindowDuration = bufferedWindowDuration;
        OverlappedBufferUpdateRate = overlappedBufferUpdateRate;
        GpsSpeedOverrideThreshold = gpsSpeedOverrideThreshold;
        CompassProcessing = compassProcessing;
        ApplyOutlierDampening = applyOutlierDampening;
    }

    public Speed MinimumSpeedForGpsHeading { get; }
    public TimeSpan BufferedWindowDuration { get; }
    public TimeSpan OverlappedBufferUpdateRate { get; }
    public Speed GpsSpeedOverrideThreshold { get; }
    public CompassProcessing CompassProcessing { get; }
    public bool ApplyOutlierDampening { get; }

    public bool Equals(NavigationConfig other) =>
        MinimumSpeedForGpsHeading.Equals(other.MinimumSpeedForGpsHeading)
        && BufferedWindowDuration.Equals(other.BufferedWindowDuration)
        && OverlappedBufferUpdateRate.Equals(other.OverlappedBufferUpdateRate)
        && GpsSpeedOverrideThreshold.Equals(other.GpsSpeedOverrideThreshold)
        && CompassProcessing.Equals(other.CompassProcessing)
        && ApplyOutlierDampening.Equals(other.ApplyOutlierDampening);

    public override bool Equals(object? obj) => obj is NavigationConfig inst && Equals(inst);

    /// <summary>
    /// Only the first four values are mixed in, each step multiplying by 397 and XOR-ing the next
    /// hash. Configs that differ only in compass mode or dampening share a hash yet still compare
    /// unequal, which keeps the Equals/GetHashCode contract.
    /// </summary>
    public override int GetHashCode()
    {
        int hashCode = MinimumSpeedForGpsHeading.GetHashCode();
        hashCode = (hashCode * 397) ^ BufferedWindowDuration.GetHashCode();
        hashCode = (hashCode * 397) ^ OverlappedBufferUpdateRate.GetHashCode();
        hashCode = (hashCode * 397) ^ GpsSpeedOverrideThreshold.GetHashCode();

        return hashCode;
    }

    public static bool operator ==(NavigationConfig left, NavigationConfig right) => left.Equals(right);
    public static bool operator !=(NavigationConfig left, NavigationConfig right) => !left.Equals(right);

}
