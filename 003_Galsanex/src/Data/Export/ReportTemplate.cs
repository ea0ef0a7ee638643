namespace Galsanex.Data.Export;

using Newtonsoft.Json;

using Galsanex.Model;
using Galsanex.ViewModel;

using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;

/// <summary>
/// Saved report layout serialized with Newtonsoft.Json; members marked to ignore nulls are omitted
/// from the JSON when unset, while RelatedForms and Path are always written.
/// </summary>
public class ReportTemplate
{
	public ReportFormTemplate[] RelatedForms { get; set; }

	public ReportGenerationPath Path { get; set; }

	/// <summary>
	/// Serialized as tuples, so JSON keys are Item1 and Item2.
	/// </summary>
	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	public (Trait, Record)[] RelatedData { get; set; }

	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	public string[] ReportItemIds { get; set; }

	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	public string FilterRecordTypeId { get; set; }
	
	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	public (RecordColumnHeaderType HeaderType, string Traitid)[] IncludedRecordDetails { get; set; }

	/// <summary>
	/// Nullable so an unset value is left out rather than written as false.
	/// </summary>
	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	public bool? IsRecordDetail { get; set; }

	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	public CoordinateSystemSettings CoordinateSystem { get; set; }

	/// <summary>
	/// The format the profile was saved with, chosen again when it is opened; profiles saved
	/// before it was kept have none and open with the last format used.
	/// </summary>
	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	public FileFormats? ExportFormat { get; set; }
}
