using Newtonsoft.Json;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Galsanex.Storage.Model.Helpers;

namespace Galsanex.Storage.Model.MetaData
{
    ///<summary>
    /// Base Meta Data Record for Column Meta Data for TraitInfo
    ///</summary>
    public record MetaDataBase
    {
        /// <summary>
        /// Creates a Dictionary containing the values contained here in
        /// </summary>
        /// <returns>the Readonly Dictionary containing the values in this object</returns>
        public virtual IReadOnlyDictionary<string, object?> ToDictionary()
        {
            // Builds the dictionary by writing this record to JSON and reading it back, so keys
            // are the JSON property names such as "min", not the C# names. Values come back as the
            // JSON reader's own types.
            return JsonConvert.DeserializeObject<Dictionary<string, object?>>(this.Serialize(), JsonSerializeHelper.SerializerSettings)!;
        }

        /// <summary>
        /// Serializes this class as a JSON string
        /// </summary>
        /// <returns>a JSON serialized version of this class</returns>
        public string Serialize()
        {
            return Serialize(this);
        }

        /// <summary>
        /// Serializes the given object as a JSON String
        /// </summary>
        /// <param name="toSerialize">the object to serialize</param>
        /// <returns></returns>
        public static string Serialize(object toSerialize)
        {
            // Writing uses MetaDataSerializerSettings while reading uses SerializerSettings, so
            // both must agree for values to survive a round trip.
            return JsonConvert.SerializeObject(toSerialize, JsonSerializeHelper.MetaDataSerializerSettings);
        }

        /// <summary>
        /// Deserializes the given string as an object of the given type
        /// </summary>
        /// <typeparam name="T">the MetaDataBase derivative type to deserialize as</typeparam>
        /// <param name="serialized">the JSON string</param>
        /// <returns>the deserialized object</returns>
        public static T Deserialize<T>([NotNull] string serialized) where T: MetaDataBase
        {
            // The JSON text "null" yields null here even though the return type is not nullable.
            return (JsonConvert.DeserializeObject<T>(serialized, JsonSerializeHelper.SerializerSettings))!;
        }
    }
}
