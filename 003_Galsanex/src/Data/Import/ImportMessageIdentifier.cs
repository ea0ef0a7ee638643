/*
 * Identifies where an import message arose: a source and, optionally, a record. Its ToString
 * prints "SourceName -> RecordName" inside the record braces.
 */
using System.Text;

namespace Galsanex.Data.Import
{
	public record ImportMessageIdentifier(ImportableSourceDescriptor? Source, ImportableRecordDescriptor? Record = null)
	{
		protected virtual bool PrintMembers(StringBuilder stringBuilder)
		{
			stringBuilder.Append(Source?.Name);
			if (Record is not null)
			{
				stringBuilder.Append(" -> " + Record.Name);
			}

			return true;
		}
	}
}
