/*
 * Holds an attachment's id, name and optional thumbnail, and round-trips it through UTF-8 JSON
 * bytes under the keys "id", "name" and "thumb". The thumbnail key is left out of the JSON when it
 * is null. Create assigns a new id from GalsanexId.New.
 */
using System.Text;
using Newtonsoft.Json;
using Galsanex.Storage.Model.Helpers;

namespace Galsanex.Storage.Model.MetaData
{
	public record AttachmentInfo(string Id, string Name, byte[] Thumbnail = null)
	{
		[JsonProperty("id")]
		public string Id { get; init; } = Id;

		[JsonProperty("name")]
		public string Name { get; init; } = Name;

		/// <summary>
		/// Gets or sets the thumbnail, if any
		/// </summary>
		[JsonProperty("thumb", NullValueHandling = NullValueHandling.Ignore)]
		public byte[] Thumbnail { get; init; } = Thumbnail;

		public byte[] ToBytes()
		{
			var jSonString = JsonConvert.SerializeObject(this);
			return Encoding.UTF8.GetBytes(jSonString);
		}

		public static AttachmentInfo FromBytes(byte[] attachmentRecordBytes)
		{
			// An empty array yields null without any parsing.
			if (attachmentRecordBytes.Length == 0)
			{
				return null;
			}

			var jsonString = Encoding.UTF8.GetString(attachmentRecordBytes, 0, attachmentRecordBytes.Length);
			return JsonConvert.DeserializeObject<AttachmentInfo>(jsonString);
		}

		public static AttachmentInfo Create(string name, byte[] thumbnail = null) => new AttachmentInfo(GalsanexId.New(), name, thumbnail);
	}
}
