/*
 * Handles an incoming SharedFile according to a ShareAction, and shares an outgoing file by path.
 */
using System.Threading.Tasks;
using DorneBex.Core.IO;

namespace Galsanex.Services;

public interface IShareService
{
    Task HandleSharedFile(SharedFile file, ShareAction shareAction);
    Task ShareFile(FilePath file);
}

public enum ShareAction
{
    /// <summary>
    /// Detect is 0, so an unassigned action reads as Detect.
    /// </summary>
    Detect,
    AddData,
    NewProject,
    NewTemplate,
}
