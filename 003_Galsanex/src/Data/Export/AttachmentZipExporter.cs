/*
 * Exports a report's attachments as a zip archive. Export first gathers (folder path, attachment
 * trait) pairs from the primary and secondary summary data and from every row of each fetched
 * table. It then downloads each value of each trait through the attachment manager into a folder
 * tree under a temporary directory, and finally zips that directory to FilePath. When a download
 * fails, the user chooses to retry, skip or abort. After more than three skips they are also
 * offered to skip all later failures silently.
 */
using System.Globalization;
using System.IO.Compression;
using DorneBex.Core.IO; using Galsanex.Services;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.TraitDataValues.Renderers;

namespace Galsanex.Data.Export;

#nullable enable
public class AttachmentZipExporter : DataExporter
{
    public AttachmentZipExporter(FilePath filePath, ILogger logger, IAttachmentManager attachmentManager)
    {
        FilePath = (string)filePath;
        Logger = logger;
        _attachmentManager = attachmentManager;
    }

    public async Task Export(IReportDataGenerator reportData, CancellationToken cancellationToken)
    {
        // ZipFile.CreateFromDirectory throws if the destination already exists, so any earlier
        // output is removed up front.
        if(File.Exists(FilePath))
            File.Delete(FilePath);

        using TempDirectory tempDirectory = TempDirectory.Create();

        string tempDirectoryPath = tempDirectory.Directory.FullPath;

        RaiseProgressChanged(Galsanex.Properties.StringResources.Export_GettingAttachments, null, null);
        List<(string AttachmentPath, AttachmentTraitData DataTraitData)> attachmentPathAndAttachmentTraitDatas = new();

        attachmentPathAndAttachmentTraitDatas.AddRange(await GetAttachmentsBlobTraitsAndPathsFromPrimaryData(reportData, tempDirectoryPath));

        attachmentPathAndAttachmentTraitDatas.AddRange(await GetAttachmentsBlobTraitsAndPathsFromOtherData(reportData, tempDirectoryPath, cancellationToken));

        // Returning here leaves no output file at all, because the old one was already deleted.
        if(cancellationToken.IsCancellationRequested) return;

        if(attachmentPathAndAttachmentTraitDatas.Count == 0)
            throw new NoAttachmentsExportException();

        int skipCount = 0;
        // Three states: null means the user has not been asked yet, true means later failures are
        // skipped silently, and false means the user declined and will not be asked again.
        bool? autoSkipAll = null;
        for(int index = 0; index < attachmentPathAndAttachmentTraitDatas.Count; ++index)
        {
            bool userAborted = false;
            bool retrying = false;
            if(cancellationToken.IsCancellationRequested) return;

            RaiseProgressChanged(string.Format(StringResources.Export_DownloadingAttachmentFormat, index + 1, attachmentPathAndAttachmentTraitDatas.Count), null, null);
            bool downloaded = false;
            string? fileName = null;
            (string attachmentPath, AttachmentTraitData dataTraitData) = attachmentPathAndAttachmentTraitDatas[index];
            // Each value of a trait becomes a separate file named after that value, and all of
            // them go into the trait's folder. File.WriteAllBytes overwrites, so values with equal
            // names replace one another.
            for(int valueIndex = 0; valueIndex < dataTraitData.ValuesCount; ++valueIndex)
            {
                downloaded = false;
                try
                {
                    fileName = dataTraitData.Values[valueIndex].Name;
                    // A null result is treated as a failed download even though no exception is
                    // thrown.
                    Galsanex.Storage.Model.Attachment? attachment = await _attachmentManager.Get(dataTraitData, valueIndex, cancellationToken);
                    if(attachment != null)
                    {
                        SaveAttachmentToPath(attachmentPath, fileName, attachment.Data);
                        downloaded = true;
                    }
                }
                catch(ArgumentException exception)
                {
                    Logger.LogWarning(exception, "Failed to fetch full size attachment with blobTraitId => {0}", dataTraitData.Id);
                }
                catch(Exception exception)
                {
                    Logger.LogError(exception, exception.Message);
                }

                // A failure is passed over without prompting once skip-all is on or once
                // cancellation has been requested.
                if(downloaded || (autoSkipAll ?? false) || cancellationToken.IsCancellationRequested)
                    continue;

                // Retry decrements index and breaks out of the value loop, and the outer ++index
                // restores it, so the whole trait restarts from value 0. For example, if value 1
                // of trait 2 fails, index becomes 1, then goes back to 2, and value 0 is
                // downloaded again. Skip simply moves on to the next value.
                BlockingUserNotification result = await BlockingUserNotification.ShowWarning(string.Format(CultureInfo.CurrentCulture, StringResources.Attachment_FailedToDownloadFormat, fileName ?? StringResources.Attachment_DefaultName), StringResources.Error, NotificationAction.ForAction(() => { --index; retrying = true; }, StringResources.Retry), NotificationAction.ForAction(() => { ++skipCount; }, StringResources.Skip), NotificationAction.ForAction(() => { userAborted = true; }, StringResources.Abort));
                // Awaiting the notification waits for the user's choice, so the flags set by the
                // actions are current when they are read below.
                await result;
                if(retrying) break;

                // The skip count is cumulative over all traits, so this prompt first appears on
                // the fourth skip. It repeats on each later failure until the user answers either
                // way.
                if(skipCount > 3 && autoSkipAll != false)
                {
                    result = await BlockingUserNotification.ShowWarning(StringResources.Attachment_SkipAllFailedDownloads, StringResources.Error, NotificationAction.ForAction(() => { autoSkipAll = true; }, StringResources.SkipAll), NotificationAction.ForAction(() => { autoSkipAll = false; }, StringResources.No));
                    await result;
                }

                // An abort ends the export without creating the zip.
                if(userAborted) return;
            }
        }

        RaiseProgressChanged(StringResources.Export_ZippingContents, null, null);
        // The archive mirrors the folder tree built above: one folder per report name, and per
        // table with a subfolder per row.
        ZipFile.CreateFromDirectory(tempDirectoryPath, FilePath);
    }

    #region Private Methods

    /// <summary>
    /// Reports with the same trimmed name share one folder. Every AttachmentListRenderer in a
    /// report's summary contributes its trait.
    /// </summary>
    private async Task<List<(string AttachmentPath, AttachmentTraitData DataTraitData)>> GetAttachmentsBlobTraitsAndPathsFromPrimaryData(IReportDataGenerator reportData, string tempDirectoryPath)
    {
        List<(string AttachmentPath, AttachmentTraitData DataTraitData)> attachmentPathAndAttachmentTraitDatas = new List<(string AttachmentPath, AttachmentTraitData TraitData)>();
        List<IReportSummaryData> reports = new List<IReportSummaryData>();

        if(await reportData.GetPrimaryData() is { } reportSummaryData)
        {
            reports.Add(reportSummaryData);
        }

        if(await reportData.GetSecondaryData() is { } summaryData)
        {
            reports.AddRange(summaryData);
        }

        foreach(IReportSummaryData report in reports)
        {
            // Secondary data may contain null entries, and those are ignored.
            if(report != null)
            {
                string primaryDataBasePath = SafeCombinePath(tempDirectoryPath, report.Name.TrimEnd());
                IList<ITraitDataRenderer> renderers = await report.GetSummaryData(false);

                attachmentPathAndAttachmentTraitDatas.AddRange(renderers.OfType<AttachmentListRenderer>().Select(x => new ValueTuple<string, AttachmentTraitData>(primaryDataBasePath, x.TraitData)));
            }
        }

        return attachmentPathAndAttachmentTraitDatas;
    }

    private async Task<List<(string AttachmentPath, AttachmentTraitData DataTraitData)>> GetAttachmentsBlobTraitsAndPathsFromOtherData(IReportDataGenerator reportData, string tempDirectoryPath, CancellationToken cancellationToken)
    {
        List<(string AttachmentPath, AttachmentTraitData DataTraitData)> attachmentPathAndAttachmentTraitDatas = new List<(string AttachmentPath, AttachmentTraitData TraitData)>();

        // Tables are streamed, and the token is passed to the enumerator as well as checked on
        // each iteration.
        await foreach(ReportTableData table in reportData.FetchData().WithCancellation(cancellationToken))
        {
            if(cancellationToken.IsCancellationRequested) break;

            // Tables without rows add nothing and get no folder.
            if(table.RowData is null || table.RowData.Count == 0) continue;

            string currentTablePath = SafeCombinePath(tempDirectoryPath, table.TableType.Name.TrimEnd());
            foreach(ReportRowData row in table.RowData)
            {
                string currentPath = SafeCombinePath(currentTablePath, row.RowKey?.Name.TrimEnd()!);

                List<AttachmentTraitData> allBlobTraits = new List<AttachmentTraitData>();

                if(await row.FetchAttachmentTraits() is { } traits)
                {
                    allBlobTraits.AddRange(traits);
                }

                // Attachment traits come from two places: the row's fetched attachment traits and
                // any cells holding attachment data. Both go to the same row folder.
                IEnumerable<AttachmentTraitData> rowBlobTraits = row.Cells.Where(x => x.TraitData is AttachmentTraitData).Select(y => y.TraitData as AttachmentTraitData)!;
                allBlobTraits.AddRange(rowBlobTraits);

                attachmentPathAndAttachmentTraitDatas.AddRange(allBlobTraits.Select(x => new ValueTuple<string, AttachmentTraitData>(currentPath, x)));
            }
        }

        return attachmentPathAndAttachmentTraitDatas;
    }

    /// <summary>
    /// Folders are created only when a file is actually written, so traits whose downloads all fail
    /// leave no empty folders. CreateDirectory also creates any missing parent folders.
    /// </summary>
    private static void SaveAttachmentToPath(string targetPath, string fileName, byte[] contents)
    {
        if(!Directory.Exists(targetPath))
        {
            Directory.CreateDirectory(targetPath);
        }

        string filePath = SafeCombinePath(targetPath, fileName);
        File.WriteAllBytes(filePath, contents);
    }

    /// <summary>
    /// Invalid file-name characters are stripped from the added segment only; the base path is used
    /// as given.
    /// </summary>
    private static string SafeCombinePath(string original, string addition)
    {
        return Path.Combine(original, DataHelpers.RemoveInvalidFileChars(addition));
    }

    #endregion

    #region Fields

    private IAttachmentManager _attachmentManager;

    #endregion

    #region IExportData Properties

    public string FilePath { get; }

    #endregion

    #region Properties

    public ILogger Logger { get; }
    #endregion
}
