/*
 * Declares a settable AppTheme property for implementers to expose theme state.
 */
namespace Galsanex.Droid.Map;

internal interface IAppThemeAware
{
    AppTheme Theme { get; set; }
}
