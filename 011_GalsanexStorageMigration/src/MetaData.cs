using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace Galsanex.Storage.Migration
{
    /// <summary>
    /// Provides facilities for storing meta data information on each data object, and a meta data object itself
    /// </summary>
    public class MetaData
    {
        /// <summary>
        /// The data on the Galsanex.Storage.Model.MetaData should reside under this key
        /// </summary>
        public const string SerializedKey = "serialized";
        /// <summary>
        /// Null when Data is empty, which together with NullValueHandling.Ignore leaves the
        /// "serialized" key out of the written JSON entirely.
        /// </summary>
        [JsonProperty(SerializedKey, NullValueHandling = NullValueHandling.Ignore)]
        public string? Serialized
        {
            get
            {
                if (this.Data.Count == 0) { return null; }

                return JsonConvert.SerializeObject(this.Data);
            }
            set
            {
                // A null or empty string leaves the current Data untouched instead of clearing it.
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }

                // There is no reliable way to tell whether a string is b64 or not,
                // so I chose a less-unpredictable path and if the string is not JSON, I inference it as 
                // b64.
                try
                {
                    if (!value.StartsWith("{"))
                    {
                        value = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(value));
                    }
                }
                catch (Exception)
                {
                }


                // If base64 decoding failed above, the original string is parsed here, and text
                // that is not valid JSON throws from this call.
                var res = JsonConvert.DeserializeObject<Dictionary<string, object>>(value);
                // The JSON literal null deserializes to null. Replacing it with an empty
                // dictionary keeps Data non-null for the indexer and the other methods.
                if (res == null)
                {
                    Data = new Dictionary<string, object>();
                    return;
                }

                this.Data = res;
            }
        }

        #region Property
        /// <summary>
        /// The storage object for the meta data
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, object> Data { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Gets/sets a data item in the MetaData object
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public object this[string key]
        {
            // Throws KeyNotFoundException for an absent key. Use ContainsKey or TryGetValue first,
            // as GetData does.
            get => Data[key];
            set => Data[key] = value;
        }
        #endregion Property

        #region Methods
        /// <summary>
        /// Throws on a key that is already present, as Dictionary.Add does. It returns this so
        /// calls can be chained.
        /// </summary>
        public MetaData Add(string key, object value)
        {
            Data.Add(key, value);
            return this;
        }

        public void Add(KeyValuePair<string, object> item)
        {
            ((ICollection<KeyValuePair<string, object>>)Data).Add(item);
        }

        public void Clear()
        {
            Data.Clear();
        }

        public bool Contains(KeyValuePair<string, object> item)
        {
            return Data.Contains(item);
        }

        public bool ContainsKey(string key)
        {
            return Data.ContainsKey(key);
        }

        public bool Remove(string key)
        {
            return Data.Remove(key);
        }

        public bool Remove(KeyValuePair<string, object> item)
        {
            return ((ICollection<KeyValuePair<string, object>>)Data).Remove(item);
        }

        public bool TryGetValue(string key, out object value)
        {
            return Data.TryGetValue(key, out value);
        }
        #endregion Methods
    }
}
