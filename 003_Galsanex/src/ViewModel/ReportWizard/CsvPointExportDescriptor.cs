/*
 * Lists how an exported point is labeled: record name or sequenced type name.
 */
namespace Galsanex.ViewModel.ReportWizard;

public enum CsvPointExportDescriptor
{
    RecordName,
    SequencedRecordTypeName,
    SequencedAbbreviatedRecordTypeName
}
