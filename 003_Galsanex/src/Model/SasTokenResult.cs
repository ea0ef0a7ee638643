namespace Galsanex.Model
{
    /// <summary>
    /// Result of a blob-upload token request: the file's blob URI and a SAS token for it.
    /// </summary>
    public class SasTokenResult
    {
        /// <summary>The blob URI, without the SAS token.</summary>
        public string BlobUri { get; set; }

        /// <summary>The SAS token.</summary>
        public string SasToken { get; set; }
    }
}
