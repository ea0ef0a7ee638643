/*
 * Outcomes a receiver detection attempt can report, with Timeout as the default value 0.
 */
namespace GARRINIX.Devices;

public enum DetectionResult
{
	Timeout,
	ReceiverReplyFailed,
	ErrorOut,
	Success,
	NoData,
	Invalid,
	TooManyErrors,
	Error
}
