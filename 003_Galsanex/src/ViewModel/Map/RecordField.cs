/*
 * Immutable name and value pair shown as one display row of a record.
 */
namespace Galsanex.ViewModel.Map;

public record RecordField(string Name, string Value);
