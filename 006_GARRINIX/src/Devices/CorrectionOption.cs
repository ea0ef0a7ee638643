/*
 * Correction sources a receiver can use, plus Auto, None and Unknown choices.
 */
namespace GARRINIX.Devices;

public enum CorrectionOption
{
	Unknown,
	Auto,
	ATLAS,
	SBAS,
	NTRIP,
	None
}
