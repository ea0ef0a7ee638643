using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galsanex.Map
{
    /// <summary>
    /// Represents a collection of fields associated with geographic features or data elements.
    /// </summary>
    /// <remarks>The Fields class is typically used to store and manage attribute information for spatial or
    /// mapping data. Fields are accessible by their unique names and can be enumerated or updated as needed. This class
    /// is designed to be serialized to and from JSON, supporting extension data for flexible metadata
    /// storage.</remarks>
    public class Fields : IJsonOnDeserialized
    {
        /// <summary>
        /// The serializer routes every JSON property without a matching member here on read, and
        /// writes whatever this getter returns on write.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> ExtensionData
        {
            // Returns the stored JSON values, so serializing writes the fields back out with
            // their original kinds; entries the serializer adds on read are applied afterwards.
            get => _extensionData;
            set
            {
                _extensionData = value;
                // Replaces all fields at once: strings keep their text, null becomes an empty
                // string, and numbers, bools, objects and arrays keep their raw JSON, so 3.50
                // stays "3.50".
                _fields = value.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ValueKind is JsonValueKind.String or JsonValueKind.Null
                    ? kvp.Value.GetString() ?? string.Empty
                    : kvp.Value.GetRawText());
            }
        }

        /// <summary>
        /// Retrieves the value of the specified field by name.
        /// </summary>
        /// <param name="name">The name of the field to retrieve. Cannot be null or empty.</param>
        /// <returns>The value of the specified field if found; otherwise, <see langword="null"/>.</returns>
        public string? GetField(string name)
        {
            // Returns null only for an absent name; a field that was JSON null reads as an empty
            // string.
            return _fields.TryGetValue(name, out var value) ? value : null;
        }

        /// <summary>
        /// Determines whether a field with the specified name exists.
        /// </summary>
        /// <param name="name">The name of the field to locate. Cannot be null or empty.</param>
        /// <returns>true if a field with the specified name exists; otherwise, false.</returns>
        public bool HasField(string name)
        {
            return _fields.ContainsKey(name);
        }

        /// <summary>
        /// Gets a collection containing all field names currently defined.
        /// </summary>
        public IEnumerable<string> GetFieldNames()
        {
            return _fields.Keys;
        }

        /// <summary>
        /// Returns a read-only view of all field names and their corresponding values.
        /// </summary>
        public IReadOnlyDictionary<string, string> GetAllFields()
        {
            // The live dictionary is returned, so a later ExtensionData assignment is not
            // reflected in a view taken earlier.
            return _fields;
        }

        private Dictionary<string, string> _fields = [];

        private Dictionary<string, JsonElement> _extensionData = [];

        void IJsonOnDeserialized.OnDeserialized() => ExtensionData = _extensionData;
    }
}
