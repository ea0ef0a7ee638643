/*
 * Exports the current report to a KML file or to a zip archive of attachments at a path the user
 * picks, and builds a default report name from the report's record types. Both exports follow the
 * same order: build a report data generator, ask the file picker for an output path, return null
 * when the picker returns null, attach progress monitoring, then run the export. The name builder
 * reuses the stored report name when it still matches Header. Otherwise it joins pluralized record
 * type names, and falls back to a filter-based name or Header when nothing is built or the result
 * is too long.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorneBex.Core.IO; using Galsanex.Services;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Data.Export;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.ReportWizard;

namespace Galsanex.ViewModel;

public partial class GenerateQuickReportViewModel : ScreenViewModel<GenerateQuickReportMessage>, ISearchViewModelParent
{
  public async Task<string> GetExportKml(ProgressMessage progressMessage)
  {
    Logger.LogInformation("Exporting to kml");
    IReportDataGenerator generator = await GetReportGenerator();
    // The suggested file name comes from the generator, so the generator must be built before the
    // picker opens.
    FilePath output = await FilePicker.SelectOutputFile(GetExportFileName(generator), FilePickerFilter.Kml);
    if (output == null)
    {
      return null;
    }
    KmlExporter exporter = new KmlExporter(output, Storage, AppSettings, SpatialReferenceServices, Logger);
    // The compatibility option is read only when the wizard is on the KML/KMZ setup step; on any
    // other step the exporter keeps its own default.
    KmlKmzSetupStep currentWizardStep = CurrentWizardStep as KmlKmzSetupStep;
    if (currentWizardStep != null)
    {
      exporter.MaximizeCompatibility = currentWizardStep.MaximizeCompatibility;
    }
    // Monitoring is attached before Export is awaited, so progress from the start of the export
    // reaches the message.
    MonitorExport(progressMessage, exporter);
    await exporter.Export(generator);
    Logger.LogInformation("Saved KML export to " + output);
    return output;
  }

  public async Task<string> GetExportArchiveFile(ProgressMessage progressMessage, CancellationToken token)
  {
    Logger.LogInformation("Exporting to zip");
    // Unlike the KML path, the generator is requested with false, and the cancellation token is
    // passed only to this archive export.
    IReportDataGenerator generator = await GetReportGenerator(false);
    FilePath output = await FilePicker.SelectOutputFile(GetExportFileName(generator), FilePickerFilter.Zip);
    if (output == null)
    {
      return null;
    }
    AttachmentZipExporter exporter = new AttachmentZipExporter(output, Logger, _attachmentManager);
    MonitorExport(progressMessage, exporter);
    await exporter.Export(generator, token);
    return output;
  }

  private async Task<string> GetPureDetailReportName()
  {
    // A stored report name is reused only while it still equals Header; a changed header forces a
    // rebuilt name.
    if (Path?.ReportName != null && Path.ReportName == Header)
    {
      return Path.ReportName;
    }
    System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
    // If RelatedRecordTypes is null, every array below stays null, no name is built, and the
    // fallback after the builder applies.
    ReportRecordTypeFieldsViewModel[] withSelectedFields = RelatedRecordTypes?.Where((ReportRecordTypeFieldsViewModel f) => f.HasSelectedFields)?.ToArray();
    ReportRecordTypeFieldsViewModel[] selectedOrAll;
    if (withSelectedFields == null)
    {
      selectedOrAll = RelatedRecordTypes?.ToArray();
    }
    else
    {
      selectedOrAll = withSelectedFields;
    }
    IEnumerable<ReportRecordTypeFieldsViewModel> reportRecordTypeFieldsViewModels = selectedOrAll;
    // When no record type has selected fields, the filtered array is empty rather than null, so
    // this check falls back to all related record types.
    if (reportRecordTypeFieldsViewModels == null || reportRecordTypeFieldsViewModels.Count() == 0)
    {
      reportRecordTypeFieldsViewModels = RelatedRecordTypes?.ToArray();
    }
    if (reportRecordTypeFieldsViewModels != null)
    {
      if (reportRecordTypeFieldsViewModels.Count() == 1)
      {
        RecordType onlyRecordType = reportRecordTypeFieldsViewModels.ElementAt(0).RecordType;
        stringBuilder.Append(StartScreenViewModel.ToUpperPlural(onlyRecordType.Name));
      }
      else
      {
        ReportRecordTypeFieldsViewModel reportRecordTypeFieldsViewModel = reportRecordTypeFieldsViewModels.FirstOrDefault();
        RecordType recordType = ((reportRecordTypeFieldsViewModel != null) ? reportRecordTypeFieldsViewModel.RecordType : null);
        // If every record type shares the first one's group parent, the name is just that parent's
        // pluralized name; a null parent leaves the builder empty.
        if (recordType?.GroupParentId != null && reportRecordTypeFieldsViewModels.All((ReportRecordTypeFieldsViewModel rt) => rt.RecordType?.GroupParentId == recordType.GroupParentId))
        {
          RecordType groupParent = (await reportRecordTypeFieldsViewModels.First().RecordType.FetchGroupParent());
          if (groupParent != null)
          {
            stringBuilder.Append(StartScreenViewModel.ToUpperPlural(groupParent.Name));
          }
        }
        else if (reportRecordTypeFieldsViewModels.Count() < 4)
        {
          foreach (ReportRecordTypeFieldsViewModel item in reportRecordTypeFieldsViewModels)
          {
            if (stringBuilder.Length > 0)
            {
              stringBuilder.Append("/");
            }
            stringBuilder.Append(StartScreenViewModel.ToUpperPlural(item.RecordType.Name));
          }
        }
        else
        {
          List<RecordType> topLevelRecordTypes = new List<RecordType>();
          ReportRecordTypeFieldsViewModel[] fieldsViewModels = reportRecordTypeFieldsViewModels.ToArray();
          for (int i = 0; i < fieldsViewModels.Length; i++)
          {
            ReportRecordTypeFieldsViewModel fieldsViewModel = fieldsViewModels[i];
            RecordType topLevel;
            // Follows each type's GroupParentId chain through Storage until reaching a type with
            // no parent, so only distinct top-level types are collected.
            for (topLevel = fieldsViewModel.RecordType; topLevel?.GroupParentId != null; topLevel = await Storage.LookupAsync<RecordType>(topLevel.GroupParentId))
            {
            }
            if (!topLevelRecordTypes.Contains(topLevel))
            {
              topLevelRecordTypes.Add(topLevel);
            }
          }
          // Up to five distinct top-level types are joined with slashes; six or more leave the
          // builder empty, so the fallback below is used.
          if (topLevelRecordTypes.Count < 6)
          {
            foreach (RecordType topLevelRecordType in topLevelRecordTypes)
            {
              if (stringBuilder.Length > 0)
              {
                stringBuilder.Append("/");
              }
              stringBuilder.Append(StartScreenViewModel.ToUpperPlural(topLevelRecordType.Name));
            }
          }
        }
      }
    }
    // With nothing built, the name is the filter record type's name plus the report suffix, or
    // Header when there is no filter type.
    if (stringBuilder.Length < 1)
    {
      if (RelatedFilterRecordType != null)
      {
        return RelatedFilterRecordType.Name + " " + Galsanex.Properties.StringResources.Report_ReportSuffix;
      }
      return Header;
    }
    if (ReportItems != null && ReportItems.Count > 0)
    {
      // Only the first report item's form name is appended, after " by ".
      stringBuilder.Append(" by " + ReportItems[0].FormName);
    }
    // A name longer than 40 characters is replaced by Header only when _header is set; otherwise
    // the long name is returned as built.
    if (stringBuilder.Length > 40 && _header != null)
    {
      Logger.LogDebug($"Report name: {stringBuilder} is too long.  using {Header}");
      return Header;
    }
    return stringBuilder.ToString();
  }
}
