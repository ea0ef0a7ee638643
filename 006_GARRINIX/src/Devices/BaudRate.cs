/*
 * Serial baud rates whose values equal the rate; Unspecified is 0.
 */
namespace GARRINIX.Devices;

public enum BaudRate
{
	Unspecified,
	B4800 = 4800,
	B9600 = 9600,
	B19200 = 19200,
	B38400 = 38400,
	B57600 = 57600,
	B115200 = 115200
}
