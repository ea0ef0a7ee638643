/*
 * Returns whether the current user's access level is at least the UserAccessLevel bound in.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Data;
using Galsanex.Services;

namespace Galsanex.Wpf.Views.Converters;

public class HasUserAccessConverter : IValueConverter
{
	private static IUserAccessService? UserAccessService => App.Ioc?.Get<IUserAccessService>();
	
	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}

	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		// A value that is not a UserAccessLevel gives true. So does a service that cannot be
		// resolved.
		if (value is not UserAccessLevel levelToCheck) return true;

		var userService = UserAccessService;
		return userService == null || userService.UserAccessLevel >= levelToCheck;
	}
}
