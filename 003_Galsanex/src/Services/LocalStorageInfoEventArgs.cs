/*
 * Async event arguments carrying a single LocalStorageInfo value that is set at construction and
 * read-only afterwards.
 */
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;

namespace Galsanex.Services;

public class LocalStorageInfoEventArgs : AsyncEventArgs
{
    public LocalStorageInfoEventArgs(LocalStorageInfo info)
    {
        this.Info = info;
    }

    public LocalStorageInfo Info { get; }
}
