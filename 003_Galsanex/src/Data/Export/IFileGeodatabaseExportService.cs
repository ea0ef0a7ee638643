/*
 * Contract for exporting report data to an output directory. ExportAsync takes the target
 * directory, an IReportDataGenerator, the project storage, a ProgressMessage and a cancellation
 * token, and returns a string. The ProgressChanged and Error events let callers follow the run
 * while it is in progress.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Core.IO; using Galsanex.Services;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex;
using Galsanex.Model;
using Galsanex.ViewModel;

namespace Galsanex.Data.Export;

public interface IFileGeodatabaseExportService
{
    event EventHandler<ProgressEventArgs> ProgressChanged;
    event EventHandler<ExportErrorEventArgs> Error;
    Task<string> ExportAsync(DirectoryPath outputDirectory, IReportDataGenerator reportData, IProjectStorage storage, ProgressMessage progress, CancellationToken cancellationToken);
}
