/*
 * Exposes the app's resource dictionary entries as typed static members: colors, font families,
 * styles and control templates. Every property is expression-bodied, so it reads
 * Application.Current again on each access and never caches a value. Single-key color properties
 * go through GetColorResource. The theme-aware ones go through GetThemeColorResource, which uses
 * GetTheme to choose between a light key and a dark key before resolving. The static constructor
 * copies SecondaryColor into the Forms accent color, so the application resources should be loaded
 * before any member of this class is first touched.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex
{
    /// <summary>
    ///     Provides access to the application resources.
    /// </summary>
    /// <remarks>
    ///     The purpose of this class is to access to the application resources.
    /// </remarks>
    public static class ResourceKeys
    {
        /// <summary>
        /// Runs once, before the first access to any member of the class, and is not re-run if
        /// resources change later.
        /// </summary>
        static ResourceKeys()
        {
            // If Application.Current is still null at this point, GetColorResource yields
            // Color.Default, and that becomes the accent.
            Color.SetAccent(SecondaryColor);
        }

        /// <summary>
        ///     Gets a value indicating whether the application is using dark themes.
        /// </summary>
        /// <value><code>true</code> if is using dark theme; otherwise, <code>false</code>.</value>
        public static bool IsDarkTheme => Application.Current.RequestedTheme == OSAppTheme.Dark;

        /// <summary>
        ///     Gets a value indicating whether the application is using light themes.
        /// </summary>
        /// <value><code>true</code> if is using light theme; otherwise, <code>false</code>.</value>
        public static bool IsLightTheme => Application.Current.RequestedTheme == OSAppTheme.Light;

        /// <summary>
        ///     Gets the light surface background color for the application.
        /// </summary>
        /// <value>The color of the light surface background color for the application.</value>
        public static Color LightSurfaceSecondaryColor => GetColorResource(LightSurfaceSecondaryColorKey);

        /// <summary>
        ///     Gets the dark surface background color for the application.
        /// </summary>
        /// <value>The color of the dark surface background color for the application.</value>
        public static Color DarkSurfaceSecondaryColor => GetColorResource(DarkSurfaceSecondaryColorKey);

        /// <summary>
        /// Dark-palette properties always resolve their dark key whatever the active theme. The
        /// exception is when the stored resource is an AppThemeBindingExtension: GetColorResource
        /// then still picks its Dark or Light value by theme.
        /// </summary>
        public static Color DarkDividerOnSurfaceColor => GetColorResource(DarkDividerOnSurfaceColorKey);
        public static Color DarkErrorColor => GetColorResource(DarkErrorColorKey);
        public static Color DarkIconOnSurfaceColor => GetColorResource(DarkIconOnSurfaceColorKey);
        public static Color DarkInfoColor => GetColorResource(DarkInfoColorKey);
        public static Color DarkOnErrorColor => GetColorResource(DarkOnErrorColorKey);
        public static Color DarkOnInfoColor => GetColorResource(DarkOnInfoColorKey);
        public static Color DarkOnSuccessColor => GetColorResource(DarkOnSuccessColorKey);
        public static Color DarkOnSurfaceColor => GetColorResource(DarkOnSurfaceColorKey);
        public static Color DarkOnWarningColor => GetColorResource(DarkOnWarningColorKey);
        public static Color DarkSuccessColor => GetColorResource(DarkSuccessColorKey);
        public static Color DarkSurfaceColor => GetColorResource(DarkSurfaceColorKey);
        public static Color DarkWarningColor => GetColorResource(DarkWarningColorKey);
        public static Color DarkEntryBackgroundColor => GetColorResource(DarkEntryBackgroundColorKey);
        public static Color DarkEntryBorderColor => GetColorResource(DarkEntryBorderColorKey);
        /// <summary>
        /// Theme-aware properties resolve one of two keys. For example, with
        /// AppThemeHelper.ActiveTheme equal to AppTheme.Dark, DividerOnSurfaceColor reads
        /// DarkDividerOnSurfaceColorKey; any other theme reads LightDividerOnSurfaceColorKey.
        /// </summary>
        public static Color DividerOnSurfaceColor => GetThemeColorResource(LightDividerOnSurfaceColorKey, DarkDividerOnSurfaceColorKey);
        public static Color ErrorColor => GetThemeColorResource(LightErrorColorKey, DarkErrorColorKey);
        public static Color IconOnSurfaceColor => GetThemeColorResource(LightIconOnSurfaceColorKey, DarkIconOnSurfaceColorKey);
        public static Color InfoColor => GetThemeColorResource(LightInfoColorKey, DarkInfoColorKey);
        /// <summary>
        /// The resource is expected to be an OnPlatform&lt;string&gt;. Its implicit conversion to
        /// string selects the value declared for the running platform.
        /// </summary>
        public static string LabelFontFamily => Application.Current.Resources[LabelFontFamilyKey] as OnPlatform<string>;
        /// <summary>
        /// Light-palette counterparts of the dark properties above: each resolves its light key
        /// regardless of the active theme, apart from AppThemeBindingExtension resources.
        /// </summary>
        public static Color LightDividerOnSurfaceColor => GetColorResource(LightDividerOnSurfaceColorKey);
        public static Color LightErrorColor => GetColorResource(LightErrorColorKey);
        public static Color LightIconOnSurfaceColor => GetColorResource(LightIconOnSurfaceColorKey);
        public static Color LightInfoColor => GetColorResource(LightInfoColorKey);
        public static Color LightOnErrorColor => GetColorResource(LightOnErrorColorKey);
        public static Color LightOnInfoColor => GetColorResource(LightOnInfoColorKey);
        public static Color LightOnSuccessColor => GetColorResource(LightOnSuccessColorKey);
        public static Color LightOnSurfaceColor => GetColorResource(LightOnSurfaceColorKey);
        public static Color LightOnWarningColor => GetColorResource(LightOnWarningColorKey);
        public static Color LightSuccessColor => GetColorResource(LightSuccessColorKey);
        public static Color LightSurfaceColor => GetColorResource(LightSurfaceColorKey);
        public static Color LightWarningColor => GetColorResource(LightWarningColorKey);
        public static Color LightOnSurfaceAlternateColor => GetColorResource(LightOnSurfaceAlternateColorKey);
        public static Color LightEntryBackgroundColor => GetColorResource(LightEntryBackgroundColorKey);
        public static Color LightEntryBorderColor => GetColorResource(LightEntryBorderColorKey);
        public static Color DarkOnSurfaceAlternateColor => GetColorResource(DarkOnSurfaceAlternateColorKey);
        /// <summary>
        /// Read the same way as LabelFontFamily, through an OnPlatform&lt;string&gt; conversion and
        /// a different key.
        /// </summary>
        public static string MapLabelFontFamily => Application.Current.Resources[MapLabelFontFamilyKey] as OnPlatform<string>;
        public static string MaterialFontFamily => Application.Current.Resources[MaterialFontFamilyKey] as OnPlatform<string>;
        public static Color OnErrorColor => GetThemeColorResource(LightOnErrorColorKey, DarkOnErrorColorKey);
        public static Color OnInfoColor => GetThemeColorResource(LightOnInfoColorKey, DarkOnInfoColorKey);
        /// <summary>
        /// These brand colors have a single key with no light or dark variant. Only an
        /// AppThemeBindingExtension stored under the key makes them vary with theme.
        /// </summary>
        public static Color OnPrimaryColor => GetColorResource(OnPrimaryColorKey);
        public static Color OnSecondaryColor => GetColorResource(OnSecondaryColorKey);
        public static Color OnSuccessColor => GetThemeColorResource(LightOnSuccessColorKey, DarkOnSuccessColorKey);
        public static Color OnSurfaceColor => GetThemeColorResource(LightOnSurfaceColorKey, DarkOnSurfaceColorKey);
        public static Color OnWarningColor => GetThemeColorResource(LightOnWarningColorKey, DarkOnWarningColorKey);
        public static Color PrimaryColor => GetColorResource(PrimaryColorKey);
        public static Color SecondaryColor => GetColorResource(SecondaryColorKey);
        public static Color SecondaryColorDark => GetColorResource(SecondaryColorDarkKey);
        public static Color SecondaryColorLight => GetColorResource(SecondaryColorLightKey);
        public static Color SuccessColor => GetThemeColorResource(LightSuccessColorKey, DarkSuccessColorKey);
        /// <summary>
        /// DarkSurfaceAlternateColorKey and LightSurfaceAlternateColorKey are only reached through
        /// this theme-aware property.
        /// </summary>
        public static Color SurfaceAlternateColor => GetThemeColorResource(LightSurfaceAlternateColorKey, DarkSurfaceAlternateColorKey);
        public static Color SurfaceColor => GetThemeColorResource(LightSurfaceColorKey, DarkSurfaceColorKey);
        public static Color WarningColor => GetThemeColorResource(LightWarningColorKey, DarkWarningColorKey);

        /// <summary>
        /// The key strings must match the x:Key names in the application resources exactly. Because
        /// they are const, their values are compiled into any referencing assembly.
        /// </summary>
        public const string DarkDividerOnSurfaceColorKey = "DarkDividerOnSurfaceColor";
        public const string DarkErrorColorKey = "DarkErrorColor";
        public const string DarkIconOnSurfaceColorKey = "DarkIconOnSurfaceColor";
        public const string DarkInfoColorKey = "DarkInfoColor";
        public const string DarkOnErrorColorKey = "DarkOnErrorColor";
        public const string DarkOnInfoColorKey = "DarkOnInfoColor";
        public const string DarkOnSuccessColorKey = "DarkOnSuccessColor";
        public const string DarkOnSurfaceColorKey = "DarkOnSurfaceColor";
        public const string DarkOnWarningColorKey = "DarkOnWarningColor";
        public const string DarkSuccessColorKey = "DarkSuccessColor";
        public const string DarkSurfaceAlternateColorKey = "DarkSurfaceAlternateColor";
        public const string DarkOnSurfaceAlternateColorKey = "DarkOnSurfaceAlternateColor";
        public const string DarkSurfaceColorKey = "DarkSurfaceColor";
        public const string DarkWarningColorKey = "DarkWarningColor";
        public const string DarkEntryBackgroundColorKey = "DarkEntryBackgroundColor";
        public const string DarkEntryBorderColorKey = "DarkEntryBorderColor";
        public const string LabelFontFamilyKey = "LabelFontFamily";
        public const string LightDividerOnSurfaceColorKey = "LightDividerOnSurfaceColor";
        public const string LightErrorColorKey = "LightErrorColor";
        public const string LightIconOnSurfaceColorKey = "LightIconOnSurfaceColor";
        public const string LightInfoColorKey = "LightInfoColor";
        public const string LightOnErrorColorKey = "LightOnErrorColor";
        public const string LightOnInfoColorKey = "LightOnInfoColor";
        public const string LightOnSuccessColorKey = "LightOnSuccessColor";
        public const string LightOnSurfaceColorKey = "LightOnSurfaceColor";
        public const string LightOnWarningColorKey = "LightOnWarningColor";
        public const string LightSuccessColorKey = "LightSuccessColor";
        public const string LightSurfaceAlternateColorKey = "LightSurfaceAlternateColor";
        public const string LightOnSurfaceAlternateColorKey = "LightOnSurfaceAlternateColor";
        public const string LightSurfaceColorKey = "LightSurfaceColor";
        public const string LightWarningColorKey = "LightWarningColor";
        public const string MapLabelFontFamilyKey = "MapLabelFontFamily";
        public const string MaterialFontFamilyKey = "MaterialFontFamily";
        public const string OnPrimaryColorKey = "OnPrimaryColor";
        public const string OnSecondaryColorKey = "OnSecondaryColor";
        public const string PrimaryColorKey = "PrimaryColor";
        public const string SecondaryColorDarkKey = "SecondaryColorDark";
        public const string SecondaryColorKey = "SecondaryColor";
        public const string SecondaryColorLightKey = "SecondaryColorLight";
        public const string LightEntryBackgroundColorKey = "LightEntryBackgroundColor";
        public const string LightEntryBorderColorKey = "LightEntryBorderColor";
        public const string DarkSurfaceSecondaryColorKey = "DarkSurfaceSecondaryColor";
        public const string LightSurfaceSecondaryColorKey = "LightSurfaceSecondaryColor";

        /// <summary>
        ///     Gets the color resource.
        /// </summary>
        /// <param name="key">The resource key of the color.</param>
        /// <returns>The color resource.</returns>
        static Color GetColorResource(string key)
        {
            // The null-conditional makes a missing Application.Current produce null here, which
            // the switch below maps to Color.Default instead of throwing.
            var value = Application.Current?.Resources[key];

            // A plain Color is returned as is. For an AppThemeBindingExtension in dark theme, the
            // order is Dark, then Light, then Default, then Color.Default; otherwise it is Light,
            // then Default, then Color.Default. Each "as Color?" gives null for a non-Color value,
            // so that slot is skipped. Example: Light set to White, Dark unset, dark theme gives
            // White. The "is var" pattern always matches, so the when clause never rejects. Null
            // and any other value type give Color.Default.
            return value switch
            {
                Color resourceColor => resourceColor,
                AppThemeBindingExtension bindingExtension when GetTheme() switch { OSAppTheme.Dark => bindingExtension.Dark as Color? ?? bindingExtension.Light as Color? ?? bindingExtension.Default as Color? ?? Color.Default, _ => bindingExtension.Light as Color? ?? bindingExtension.Default as Color? ?? Color.Default } is var returnedColor => returnedColor,
                _ => Color.Default
            };
        }

        /// <summary>
        ///     Gets the style resource.
        /// </summary>
        /// <param name="key">The name of the resource.</param>
        /// <returns>The style of the control resource.</returns>
        public static Style GetStyle(string key)
        {
            // Unlike GetColorResource there is no fallback: a value that is not a Style fails the
            // cast, and a null Application.Current throws on member access.
            return (Style) Application.Current.Resources[key];
        }

        /// <summary>
        ///     Gets the control template resource.
        /// </summary>
        /// <param name="key">The name of the resource.</param>
        /// <returns>The control template of the control resource.</returns>
        static ControlTemplate GetControlTemplate(string key)
        {
            // Same direct cast as GetStyle, for ControlTemplate resources, with the same lack of a
            // fallback.
            return (ControlTemplate) Application.Current.Resources[key];
        }

        /// <summary>
        ///     Gets the current Operating System theme.
        /// </summary>
        /// <returns>The current OS theme.</returns>
        static OSAppTheme GetTheme()
        {
            // Only AppTheme.Dark maps to Dark; Light, Unspecified and any other value all map to
            // Light.
            return AppThemeHelper.ActiveTheme switch
            {
                AppTheme.Dark => OSAppTheme.Dark,
                _ => OSAppTheme.Light
            };
        }

        /// <summary>
        ///     Get the color resource for the active light or dark theme.
        /// </summary>
        /// <param name="lightKey">The resource key for the color for the light theme.</param>
        /// <param name="darkKey">The resource key for the color for the dark theme.</param>
        /// <returns>The resource color for the active theme.</returns>
        public static Color GetThemeColorResource(string lightKey, string darkKey)
        {
            // Chooses the key first by theme, then resolves it through GetColorResource. If that
            // resource is itself an AppThemeBindingExtension, it is resolved again by the same
            // theme.
            return GetTheme() switch {
                OSAppTheme.Dark => GetColorResource(darkKey),
                _ => GetColorResource(lightKey)
            };
        }
    }
}
