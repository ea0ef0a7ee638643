/*
 * Describes an on/off configuration entry whose two states carry their own display texts, which
 * default to ON and OFF. The generic subclass adds a read-only ID of type T that is fixed at
 * construction.
 */
namespace GARRINIX.Devices.Configurations
{
    public class CheckboxConfigurationParameter : ConfigurationParameter
    {
        public CheckboxConfigurationParameter(string displayName = null, bool isChecked = false, string checkedName = "ON", string uncheckedName = "OFF", bool? hasChangesOverride = null) : base(ConfigurationParameterType.CheckBox)
        {
            DisplayName = displayName;
            IsChecked = isChecked;
            CheckedText = checkedName;
            UncheckedText = uncheckedName;
            HasChangesOverride = hasChangesOverride;
        }

        public string CheckedText { get; set; }
        public string UncheckedText { get; set; }
        public bool IsChecked { get; set; }
        /// <summary>
        /// Null unless it is passed to the base constructor; the generic constructor never passes
        /// it, so its instances keep null.
        /// </summary>
        public bool? HasChangesOverride { get; set; }
    }

    public class CheckboxConfigurationParameter<T> : CheckboxConfigurationParameter
    {
        public CheckboxConfigurationParameter(T id, string displayName = null, bool isChecked = false, string checkedName = "ON", string uncheckedName = "OFF") : base(displayName, isChecked, checkedName, uncheckedName)
        {
            ID = id;
        }

        public T ID { get; }
    }
}
