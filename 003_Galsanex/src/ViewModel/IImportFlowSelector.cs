using DorneBex.Core.IO;
using DorneBex.DataSync.IO.Import; using Galsanex.Data.Import;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Galsanex.Services;

namespace Galsanex.ViewModel;

/// <summary>
/// Chooses the screen an import entry point navigates to. Entry points describe WHAT the user wants
/// to do (the import mode, the parent record type and the origin record), and this returns the
/// screen change message the shell should navigate to.
/// </summary>
public interface IImportFlowSelector
{
    /// <summary>
    /// Every argument is optional; null means the caller leaves that choice to the selector or to
    /// later screens.
    /// </summary>
    Task<ScreenChangeMessage> GetImportMessage(
        FilePath file = null,
        ImportMode? mode = null,
        RecordType parent = null,
        Record origin = null);

    /// <summary>
    /// Starts the import of a file that arrived from another app (Share Sheet / Open With).
    /// </summary>
    Task StartSharedImport(SharedFile sharedFile, ShareAction shareAction);
}
