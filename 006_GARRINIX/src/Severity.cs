/*
 * Severity levels for messages, with Normal as the default value 0.
 */
namespace GARRINIX;

public enum Severity
{
	Normal,
	Warning,
	Error,
	Success
}
