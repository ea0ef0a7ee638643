namespace DorneBex.Gis.Units
{
    /// <summary>
    /// The user's choice of distance and area units.
    /// </summary>
    public class UnitPreference
    {
        public UnitPreference(UnitPreferenceDistance unitPreferenceDistance, UnitPreferenceArea unitPreferenceArea)
        {
            UnitPreferenceDistance = unitPreferenceDistance;
            UnitPreferenceArea = unitPreferenceArea;
        }

        public UnitPreferenceDistance UnitPreferenceDistance { get; }

        public UnitPreferenceArea UnitPreferenceArea { get; }

        /// <summary>
        /// Both chosen by size.
        /// </summary>
        public static UnitPreference GetDefault() => new UnitPreference(UnitPreferenceDistance.Dynamic, UnitPreferenceArea.Dynamic);

        /// <summary>
        /// JSON text, the same form the settings file keeps the preference in.
        /// </summary>
        public string Serialize() => Newtonsoft.Json.JsonConvert.SerializeObject(this);

        /// <summary>
        /// Null when no preference was stored.
        /// </summary>
        public static UnitPreference Deserialize(string serialized) =>
            string.IsNullOrWhiteSpace(serialized) ? null : Newtonsoft.Json.JsonConvert.DeserializeObject<UnitPreference>(serialized);
    }
}
