/*
 * Battery report intervals; values run from 0 to 6, not the number of seconds.
 */
namespace GARRINIX.Devices;

public enum BatteryReportRate
{
	Disabled = 0,
	OneSecond = 1,
	TwoSecond,
	FiveSecond,
	TenSecond,
	ThirtySecond,
	Minute
}
