/*
 * Reads, writes and compares the free-form key/value dictionary carried by metadata objects.
 * Writing never changes the existing dictionary. It copies the dictionary, applies the change, and
 * puts the copy into a new record through a with-expression, creating the metadata if it is
 * absent. Reading accepts values that arrived as JSON objects, arrays or strings and converts them
 * to the requested type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Galsanex.Storage.Model.Logic;

namespace Galsanex.Storage.Model.MetaData
{
	public static class CustomMetaDataExtensions
	{
		public static Record WithCustomMetaData(this Record record, string key, object value)
		{
			// A null MetaData still works here, because the extension helper accepts null and
			// starts from an empty dictionary.
			var metaData = record.MetaData.WithCustomMetaData(key, value);
			record = record with
			{
				MetaData = (record.MetaData ?? new RecordMetaData())
					with
				{ CustomMetaData = metaData }
			};

			return record;
		}

		private static Dictionary<string, object> WithCustomMetaData(this ICustomMetaData metaData, string key,
			object value)
		{
			Dictionary<string, object> currentData = metaData?.CustomMetaData?
				.ToDictionary(k => k.Key, k => k.Value);
			currentData ??= new Dictionary<string, object>();
			// Setting a null value deletes the entry. A key that is not present is simply not
			// removed.
			if (value == null)
			{
				_ = currentData.Remove(key);
			}
			else
			{
				currentData[key] = value;
			}

			return currentData;
		}

		public static T GetCustomMetaData<T>(this ICustomMetaData metaData, string key, IDebugLogger logger = null)
		{
			if (metaData?.CustomMetaData == null)
			{
				return default;
			}

			if (string.IsNullOrEmpty(key))
			{
				return default;
			}

			// Falls back once to the key with its first letter lowered, e.g. "Color" then "color".
			// A key that already starts in lowercase and misses returns default.
			if (!metaData.CustomMetaData.ContainsKey(key))
			{
				if (char.IsUpper(key[0]))
				{
					var temp = char.ToLower(key[0]).ToString();
					key = temp + key[1..];
					if (!metaData.CustomMetaData.ContainsKey(key))
					{
						return default;
					}
				}
				else
				{
					return default;
				}
			}

			var value = metaData.CustomMetaData[key];
			// Conversion order: exact type first, then JSON object or array via ToObject, then
			// string. A string is returned as-is when T is string and is otherwise parsed as JSON,
			// e.g. "42" read as int gives 42.
			if (value is T t)
			{
				return t;
			}

			if (value is JObject jObj)
			{
				return jObj.ToObject<T>();
			}

			if (value is JArray jArr)
			{
				return jArr.ToObject<T>();
			}

			if (value is string sVal)
			{
				if (typeof(T) == typeof(string))
				{
					return (T)(object)sVal;
				}

				return JsonConvert.DeserializeObject<T>(sVal);
			}

			if (value == null)
			{
				return default;
			}

			logger?.Warn($"Failed to convert {value} to {typeof(T)}");
			throw new InvalidOperationException($"Failed to convert {value.GetType().Name} to {typeof(T)}.");
		}

		/// <summary>
		/// The same reference, or both null, counts as equal. Otherwise the counts must match, and
		/// each left key must exist on the right with a value equal by object.Equals.
		/// </summary>
		public static bool IsCustomMetaDataEqual(this ICustomMetaData left, ICustomMetaData right)
		{
			if (Equals(left.CustomMetaData, right.CustomMetaData))
			{
				return true;
			}

			var leftCount = left.CustomMetaData?.Count;
			var rightCount = right.CustomMetaData?.Count;
			if (leftCount != rightCount)
			{
				return false;
			}

			if (left.CustomMetaData is not null)
			{
				if (right.CustomMetaData is null)
				{
					return false;
				}

				foreach (var kvp in left.CustomMetaData)
				{
					if (!right.CustomMetaData.ContainsKey(kvp.Key) || !Equals(right.CustomMetaData[kvp.Key], kvp.Value))
					{
						return false;
					}
				}
			}
			else
			{
				return false;
			}

			return true;
		}
	}
}
