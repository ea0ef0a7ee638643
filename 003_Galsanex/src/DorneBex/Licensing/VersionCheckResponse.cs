namespace DorneBex.Licensing
{
    /// <summary>
    /// Answer of the cloud version check: whether this client may sync with the cloud.
    /// </summary>
    public class VersionCheckResponse
    {
        public bool Compatible { get; set; }
    }
}
