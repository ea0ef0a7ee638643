/*
 * Maps an old attachment row's file location and file type to its SQLite columns.
 */
using SQLite;

namespace Galsanex.Storage.Migration;

public partial record OldAttachment
{
    [Column("file_path")]
    public string FilePath { get; set; }

    [Column("path")]
    public string EncryptFilePath { get; set; }

    [Column("file_type")]
    public AttachmentFileType FileType { get; set; }
}
