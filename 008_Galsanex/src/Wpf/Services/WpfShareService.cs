/*
 * Implements the WPF sharing service with both operations unsupported: sharing a file or handling
 * a shared file throws NotSupportedException.
 */
using DorneBex.Core.IO;

using System;
using System.Threading.Tasks;

using Galsanex.Services;

namespace Galsanex.Wpf.Services;

internal sealed class WpfShareService : IShareService
{
    public Task ShareFile(FilePath file)
    {
        throw new NotSupportedException();
    }

    public Task HandleSharedFile(SharedFile file, ShareAction shareAction)
    {
        throw new NotSupportedException();
    }
}
