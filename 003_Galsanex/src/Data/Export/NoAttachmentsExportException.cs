using System;

namespace Galsanex.Data.Export;

/// <summary>
/// Indicates that this export method cannot be used since the feature does not
/// have attachments.
/// </summary>
public class NoAttachmentsExportException : Exception
{
    /// <summary>
    /// Parameterless only, so the exception carries the default Exception message.
    /// </summary>
    public NoAttachmentsExportException() { }
}
