namespace DorneBex.Gis.Units
{
    /// <summary>
    /// One labelled value of a position's details, e.g. "Altitude (m)" and "12.345".
    /// </summary>
    public class MetaDataItem
    {
        public MetaDataItem(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }

        public string Value { get; }
    }
}
