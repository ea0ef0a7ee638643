/*
 * Holds one report form's record type, selected columns and recursively nested related forms.
 */
namespace Galsanex.Data.Export;

using Galsanex.Model;

public struct ReportFormTemplate
{
	public string RecordTypeId { get; set; }

	public (RecordColumnHeaderType HeaderType, string TraitId)[] SelectedColumns { get; set; }

	public ReportFormTemplate[] RelatedForms { get; set; }
}
