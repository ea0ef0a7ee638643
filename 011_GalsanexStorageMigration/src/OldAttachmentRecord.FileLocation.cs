using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Galsanex.Storage.Migration;

/// <summary>
/// The persisted representation for the Attachment record, so that the file can be shared as an attachment
/// for a TraitData linked field.
/// </summary>
public sealed partial class OldAttachmentRecord
{
    /// <summary>
    /// Gets or sets the path to the file source for the attachment
    /// </summary>
    [JsonProperty("path")]
    public string FilePath { get; set; }

    /// <summary>
    /// Deserialize the content of the database to the instance
    /// </summary>
    /// <param name="json">The json string from the database</param>
    /// <returns>An instance of this class</returns>
    public static OldAttachmentRecord Deserialize(string json)
    {
        // Returns null when the JSON text is "null".
        return JsonConvert.DeserializeObject<OldAttachmentRecord>(json);
    }

    /// <summary>
    /// Gets the full path of the persisted file
    /// </summary>
    /// <returns>The location of the attachment file</returns>
    public string GetLocation()
    {
        // Resolves a relative path against the process's current directory, so the result depends
        // on where the app runs. A null path gives null instead of throwing.
        return FilePath != null ? Path.GetFullPath(FilePath) : null;
    }
}
