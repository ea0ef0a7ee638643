using System;
using Galsanex.Views.Converters;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Galsanex
{
    /// <summary>
    /// Provides information about when the <see cref="AppTheme"/> changes
    /// </summary>
    public class AppThemeChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Creates a new instance of <see cref="AppThemeChangedEventArgs"/>
        /// </summary>
        /// <param name="theme">The new theme of the application</param>
        public AppThemeChangedEventArgs(AppTheme theme)
        {
            Theme = theme;
        }

        /// <summary>
        /// Gets the new theme of the application
        /// </summary>
        public AppTheme Theme { get; }
    }

    /// <summary>
    /// Provides utility for working with an <see cref="AppTheme"/>
    /// </summary>
    public static class AppThemeHelper
    {
        /// <summary>
        /// Fires when the app's theme changes
        /// </summary>
        public static event EventHandler<AppThemeChangedEventArgs> ThemeChanged
        {
            // Handlers are kept in a weak event manager, so subscribing alone does not keep a page
            // or view model alive.
            add => ThemeChangeEventManager.AddEventHandler(value);
            remove => ThemeChangeEventManager.RemoveEventHandler(value);
        }

        /// <summary>
        /// Gets the light or dark contrast color for the provided <paramref name="color"/>
        /// </summary>
        /// <param name="color">The <see cref="Color"/> we want a <see cref="Color"/> that is readable over</param>
        /// <param name="contrastColor">The type of contrasting color you want</param>
        public static Color GetContrastColor(Color color, ContrastColor? contrastColor = null)
        {
            // After this line contrastColor always has a value, so the switch below only tests the
            // kind; Text and any unlisted kind use the default arm.
            contrastColor ??= ContrastColor.Text;

            var needsLightColor = ContrastColorConverter.NeedsLightColorForContrast(color);

            // A Dark* resource is returned whenever the input color needs a light color for
            // contrast, and a Light* resource otherwise.
            return contrastColor.HasValue switch
            {
                true when contrastColor.Value == ContrastColor.Icon => needsLightColor
                    ? ResourceKeys.DarkIconOnSurfaceColor
                    : ResourceKeys.LightIconOnSurfaceColor,
                true when contrastColor.Value == ContrastColor.Surface => needsLightColor
                    ? ResourceKeys.DarkSurfaceColor
                    : ResourceKeys.LightSurfaceColor,
                true when contrastColor.Value == ContrastColor.Divider => needsLightColor
                    ? ResourceKeys.DarkDividerOnSurfaceColor
                    : ResourceKeys.LightDividerOnSurfaceColor,
                _ => needsLightColor ? ResourceKeys.DarkOnSurfaceColor : ResourceKeys.LightOnSurfaceColor,
            };
        }

        /// <summary>
        /// Gets the opposite theme's surface color
        /// </summary>
        /// <param name="theme">The app's primary/current theme</param>
        /// <returns>The surface color for the opposite theme</returns>
        public static Color GetInverseThemeSurfaceColor(AppTheme theme)
        {
            return theme == AppTheme.Dark
                ? ResourceKeys.LightSurfaceColor
                : ResourceKeys.DarkSurfaceColor;
        }

        /// <summary>
        /// Gets the opposite theme's "On Surface" color for text
        /// </summary>
        /// <param name="theme">The app's primary/current theme</param>
        /// <returns>The text color for the opposite theme</returns>
        public static Color GetInverseThemeTextColor(AppTheme theme)
        {
            return theme == AppTheme.Dark
                ? ResourceKeys.LightOnSurfaceColor
                : ResourceKeys.DarkOnSurfaceColor;
        }

        /// <summary>
        /// Gets the provided theme's surface color
        /// </summary>
        /// <param name="theme">The <see cref="AppTheme"/> whose color should be used</param>
        /// <returns>The surface color for the <paramref name="theme"/></returns>
        public static Color GetThemeSurfaceColor(AppTheme theme)
        {
            return theme == AppTheme.Dark
                ? ResourceKeys.DarkSurfaceColor
                : ResourceKeys.LightSurfaceColor;
        }

        /// <summary>
        /// Gets the provided theme's entry background color
        /// </summary>
        /// <param name="theme">The <see cref="AppTheme"/> whose color should be used</param>
        /// <returns>The entry background color for the <paramref name="theme"/></returns>
        public static Color GetThemeEntryBackgroundColor(AppTheme theme)
        {
            return theme == AppTheme.Dark
                ? ResourceKeys.DarkEntryBackgroundColor
                : ResourceKeys.LightEntryBackgroundColor;
        }

        /// <summary>
        /// Gets the provided theme's border color
        /// </summary>
        /// <param name="theme">The <see cref="AppTheme"/> whose color should be used</param>
        /// <returns>The border color for the <paramref name="theme"/></returns>
        public static Color GetThemeEntryBorderColor(AppTheme theme)
        {
            return theme == AppTheme.Dark
                ? ResourceKeys.DarkEntryBorderColor
                : ResourceKeys.LightEntryBorderColor;
        }

        /// <summary>
        /// Gets the provided theme's "On Surface" color for text
        /// </summary>
        /// <param name="theme">The <see cref="AppTheme"/> whose color should be used</param>
        /// <returns>The text color for the <paramref name="theme"/></returns>
        public static Color GetThemeTextColor(AppTheme theme)
        {
            return theme == AppTheme.Dark
                ? ResourceKeys.DarkOnSurfaceColor
                : ResourceKeys.LightOnSurfaceColor;
        }

        /// <summary>
        /// Must run before ChangeTheme, which otherwise dereferences a null _application.
        /// </summary>
        internal static void AttachApplication(Application application)
        {
            _application = application;
            application.RequestedThemeChanged += WhenRequestedThemeChanges;
            // A theme the user chose wins over the theme the OS requests.
            UpdateTheme(application.UserAppTheme == OSAppTheme.Unspecified
                ? application.RequestedTheme
                : application.UserAppTheme);
        }

        /// <summary>
        /// Internal helper method to update the active application theme
        /// </summary>
        /// <param name="theme">The new theme of the app</param>
        private static void UpdateTheme(OSAppTheme theme)
        {
            // Every value other than Dark, Unspecified included, maps to Light.
            var t = theme == OSAppTheme.Dark ? AppTheme.Dark : AppTheme.Light;
            // Listeners are notified only on a real change, so repeated OS notifications raise
            // nothing.
            if (ActiveTheme == t)
            {
                return;
            }

            ActiveTheme = t;
            // The sender is null because the event is static.
            ThemeChangeEventManager.RaiseEvent(null, new AppThemeChangedEventArgs(t), nameof(ThemeChanged));
        }

        private static void WhenRequestedThemeChanges(object sender, Xamarin.Forms.AppThemeChangedEventArgs e)
        {
            // While the user has a theme set, OS theme changes still map to that user theme.
            UpdateTheme(_application is null || _application.UserAppTheme == OSAppTheme.Unspecified
                ? e.RequestedTheme
                : _application.UserAppTheme);
        }

        /// <summary>
        /// The currently active theme in the app
        /// </summary>
        public static AppTheme ActiveTheme { get; private set; }

        /// <summary>
        /// Changes the app to the specified theme
        /// </summary>
        /// <param name="theme">The new app theme</param>
        public static void ChangeTheme(AppTheme theme)
        {
            // Compares against ActiveTheme, which this method never sets; it changes only through
            // UpdateTheme.
            if (ActiveTheme == theme)
            {
                return;
            }

            _application.UserAppTheme = theme == AppTheme.Dark ? OSAppTheme.Dark : OSAppTheme.Light;
        }

        private static readonly AsyncAwaitBestPractices.WeakEventManager<AppThemeChangedEventArgs>
            ThemeChangeEventManager = new AsyncAwaitBestPractices.WeakEventManager<AppThemeChangedEventArgs>();

        /// <summary>
        /// Kept in the static context so <see cref="ChangeTheme"/> can set the user's theme
        /// </summary>
        private static Application _application;
    }
}
