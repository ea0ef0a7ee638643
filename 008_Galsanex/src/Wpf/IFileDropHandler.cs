/*
 * Handles a drag-and-drop drop, given the drop info and the file path.
 */
using GongSolutions.Wpf.DragDrop;
using DorneBex.Core.IO; using Galsanex.Services;

namespace Galsanex.Wpf;

public interface IFileDropHandler
{
    bool Drop(IDropInfo dropInfo, FilePath filepath);
}
