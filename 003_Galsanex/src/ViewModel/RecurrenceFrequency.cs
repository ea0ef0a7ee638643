using Ical.Net;

namespace Galsanex.ViewModel;

/// <summary>
/// Ical.Net has no "None" frequency; the recurrence screens use this value for "does not repeat"
/// (no recurrence pattern is made from it).
/// </summary>
public static class RecurrenceFrequency
{
    public const FrequencyType None = (FrequencyType)(-1);
}
