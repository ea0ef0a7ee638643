/*
 * Action groups a notification can carry, with None as the default value.
 */
namespace GARRINIX;

public enum NotificationActionGroup
{
	None,
	NtripConfiguration
}
