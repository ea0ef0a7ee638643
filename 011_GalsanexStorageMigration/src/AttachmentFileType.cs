namespace Galsanex.Storage.Migration
{
    /// <summary>
    /// Where the old attachment row keeps its file (the "file_type" column): in its data column,
    /// at its plain file path or at its encrypted file path.
    /// </summary>
    public enum AttachmentFileType
    {
        Data = 0,
        File,
        EncryptedFile
    }
}
