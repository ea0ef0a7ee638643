/*
 * Shared string constants: a CRLF line ending, a fixed response text ending in CRLF, and a comma.
 */
namespace GARRINIX;

public static class StringConstants
{
	public const string CrLf = "\r\n";
	public const string HemisphereFixedResponse = "$>\r\n";
	public const string Comma = ",";
}
