/*
 * Gives code one shared set of WPF resource key strings and typed ways to read the resources
 * stored under them. The static Brush and Color properties read the application-level resource
 * dictionary on every access and return black when there is no running application, the key is
 * absent or the value has the wrong type. The FrameworkElement extension methods use FindResource
 * instead, which searches from the given element outward and throws when nothing matches.
 * CreateMenuItem builds a menu entry whose icon is tinted with the theme brush found from the
 * element passed in.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Wpf.Views; using Galsanex.Wpf.Views.Icons;

namespace Galsanex.Wpf.Views;

/// <summary>
/// The class is static so it can hold the extension methods. The properties are computed rather
/// than cached, so each read repeats the dictionary lookup and sees a resource replaced since the
/// last read. Brushes and colors already handed out are not updated when the dictionary changes.
/// </summary>
public static class ResourceKeys
{
    #region Colors
    /// <summary>
    /// Each Dark and Light property reads one fixed key, with no theme choice involved. A Brush
    /// property and its Color twin use different keys. For example, DarkErrorBrush reads
    /// DarkErrorColorBrush and DarkErrorColor reads DarkErrorColor, so the two match only if the
    /// resource dictionaries define both entries alike.
    /// </summary>
    public static Brush DarkDividerOnSurfaceBrush => GetBrushResource(DarkDividerOnSurfaceColorBrushKey);
    public static Color DarkDividerOnSurfaceColor => GetColorResource(DarkDividerOnSurfaceColorKey);
    public static Brush DarkErrorBrush => GetBrushResource(DarkErrorColorBrushKey);
    public static Color DarkErrorColor => GetColorResource(DarkErrorColorKey);
    public static Brush DarkIconOnSurfaceBrush => GetBrushResource(DarkIconOnSurfaceColorBrushKey);
    public static Color DarkIconOnSurfaceColor => GetColorResource(DarkIconOnSurfaceColorKey);
    public static Brush DarkInfoBrush => GetBrushResource(DarkInfoColorBrushKey);
    public static Color DarkInfoColor => GetColorResource(DarkInfoColorKey);
    public static Brush DarkOnErrorBrush => GetBrushResource(DarkOnErrorColorBrushKey);
    public static Color DarkOnErrorColor => GetColorResource(DarkOnErrorColorKey);
    public static Brush DarkOnInfoBrush => GetBrushResource(DarkOnInfoColorBrushKey);
    public static Color DarkOnInfoColor => GetColorResource(DarkOnInfoColorKey);
    public static Brush DarkOnSuccessBrush => GetBrushResource(DarkOnSuccessColorBrushKey);
    public static Color DarkOnSuccessColor => GetColorResource(DarkOnSuccessColorKey);
    public static Brush DarkOnSurfaceAlternateBrush => GetBrushResource(DarkOnSurfaceAlternateColorBrushKey);
    public static Color DarkOnSurfaceAlternateColor => GetColorResource(DarkOnSurfaceAlternateColorKey);
    public static Brush DarkOnSurfaceBrush => GetBrushResource(DarkOnSurfaceColorBrushKey);
    public static Color DarkOnSurfaceColor => GetColorResource(DarkOnSurfaceColorKey);
    public static Brush DarkOnWarningBrush => GetBrushResource(DarkOnWarningColorBrushKey);
    public static Color DarkOnWarningColor => GetColorResource(DarkOnWarningColorKey);
    public static Brush DarkSuccessBrush => GetBrushResource(DarkSuccessColorBrushKey);
    public static Color DarkSuccessColor => GetColorResource(DarkSuccessColorKey);
    public static Brush DarkSurfaceBrush => GetBrushResource(DarkSurfaceColorBrushKey);
    public static Color DarkSurfaceColor => GetColorResource(DarkSurfaceColorKey);
    public static Brush DarkWarningBrush => GetBrushResource(DarkWarningColorBrushKey);
    public static Color DarkWarningColor => GetColorResource(DarkWarningColorKey);
    /// <summary>
    /// Each theme-pair accessor passes a light key and a dark key to GetThemeBrushResource or
    /// GetThemeColorResource. As those helpers are written, DividerOnSurfaceBrush yields the
    /// resource under LightDividerOnSurfaceColorBrush, or black when that key is absent.
    /// </summary>
    public static Brush DividerOnSurfaceBrush => GetThemeBrushResource(LightDividerOnSurfaceColorBrushKey, DarkDividerOnSurfaceColorBrushKey);
    public static Color DividerOnSurfaceColor => GetThemeColorResource(LightDividerOnSurfaceColorKey, DarkDividerOnSurfaceColorKey);
    public static Brush ErrorBrush => GetThemeBrushResource(LightErrorColorBrushKey, DarkErrorColorBrushKey);
    public static Color ErrorColor => GetThemeColorResource(LightErrorColorKey, DarkErrorColorKey);
    public static Brush IconOnSurfaceBrush => GetThemeBrushResource(LightIconOnSurfaceColorBrushKey, DarkIconOnSurfaceColorBrushKey);
    public static Color IconOnSurfaceColor => GetThemeColorResource(LightIconOnSurfaceColorKey, DarkIconOnSurfaceColorKey);
    public static Brush InfoBrush => GetThemeBrushResource(LightInfoColorBrushKey, DarkInfoColorBrushKey);
    public static Color InfoColor => GetThemeColorResource(LightInfoColorKey, DarkInfoColorKey);
    /// <summary>
    /// Unlike the theme-pair accessors above, these read the light key by name, so callers get the
    /// light resource even when it is not the one the themed property would pick.
    /// </summary>
    public static Brush LightDividerOnSurfaceBrush => GetBrushResource(LightDividerOnSurfaceColorBrushKey);
    public static Color LightDividerOnSurfaceColor => GetColorResource(LightDividerOnSurfaceColorKey);
    public static Brush LightErrorBrush => GetBrushResource(LightErrorColorBrushKey);
    public static Color LightErrorColor => GetColorResource(LightErrorColorKey);
    public static Brush LightIconOnSurfaceBrush => GetBrushResource(LightIconOnSurfaceColorBrushKey);
    public static Color LightIconOnSurfaceColor => GetColorResource(LightIconOnSurfaceColorKey);
    public static Brush LightInfoBrush => GetBrushResource(LightInfoColorBrushKey);
    public static Color LightInfoColor => GetColorResource(LightInfoColorKey);
    public static Brush LightOnErrorBrush => GetBrushResource(LightOnErrorColorBrushKey);
    public static Color LightOnErrorColor => GetColorResource(LightOnErrorColorKey);
    public static Brush LightOnInfoBrush => GetBrushResource(LightOnInfoColorBrushKey);
    public static Color LightOnInfoColor => GetColorResource(LightOnInfoColorKey);
    public static Brush LightOnSuccessBrush => GetBrushResource(LightOnSuccessColorBrushKey);
    public static Color LightOnSuccessColor => GetColorResource(LightOnSuccessColorKey);
    public static Brush LightOnSurfaceAlternateBrush => GetBrushResource(LightOnSurfaceAlternateColorBrushKey);
    public static Color LightOnSurfaceAlternateColor => GetColorResource(LightOnSurfaceAlternateColorKey);
    public static Brush LightOnSurfaceBrush => GetBrushResource(LightOnSurfaceColorBrushKey);
    public static Color LightOnSurfaceColor => GetColorResource(LightOnSurfaceColorKey);
    public static Brush LightOnWarningBrush => GetBrushResource(LightOnWarningColorBrushKey);
    public static Color LightOnWarningColor => GetColorResource(LightOnWarningColorKey);
    public static Brush LightSuccessBrush => GetBrushResource(LightSuccessColorBrushKey);
    public static Color LightSuccessColor => GetColorResource(LightSuccessColorKey);
    public static Brush LightSurfaceBrush => GetBrushResource(LightSurfaceColorBrushKey);
    public static Color LightSurfaceColor => GetColorResource(LightSurfaceColorKey);
    public static Brush LightWarningBrush => GetBrushResource(LightWarningColorBrushKey);
    public static Color LightWarningColor => GetColorResource(LightWarningColorKey);
    public static Brush OnErrorBrush => GetThemeBrushResource(LightOnErrorColorBrushKey, DarkOnErrorColorBrushKey);
    public static Color OnErrorColor => GetThemeColorResource(LightOnErrorColorKey, DarkOnErrorColorKey);
    public static Brush OnInfoBrush => GetThemeBrushResource(LightOnInfoColorBrushKey, DarkOnInfoColorBrushKey);
    public static Color OnInfoColor => GetThemeColorResource(LightOnInfoColorKey, DarkOnInfoColorKey);
    /// <summary>
    /// Both arguments are the same OnPrimary key, so the result comes from OnPrimaryColorBrush, or
    /// OnPrimaryColor for the Color property, whichever key the helper reads.
    /// </summary>
    public static Brush OnPrimaryBrush => GetThemeBrushResource(OnPrimaryColorBrushKey, OnPrimaryColorBrushKey);
    public static Color OnPrimaryColor => GetThemeColorResource(OnPrimaryColorKey, OnPrimaryColorKey);
    /// <summary>
    /// OnSecondary, Primary and Secondary have no light or dark pair and read their single key
    /// directly through the same black fallback.
    /// </summary>
    public static Brush OnSecondaryBrush => GetBrushResource(OnSecondaryColorBrushKey);
    public static Color OnSecondaryColor => GetColorResource(OnSecondaryColorKey);
    public static Brush OnSuccessBrush => GetThemeBrushResource(LightOnSuccessColorBrushKey, DarkOnSuccessColorBrushKey);
    public static Color OnSuccessColor => GetThemeColorResource(LightOnSuccessColorKey, DarkOnSuccessColorKey);
    public static Brush OnSurfaceBrush => GetThemeBrushResource(LightOnSurfaceColorBrushKey, DarkOnSurfaceColorBrushKey);
    public static Color OnSurfaceColor => GetThemeColorResource(LightOnSurfaceColorKey, DarkOnSurfaceColorKey);
    public static Brush OnWarningBrush => GetThemeBrushResource(LightOnWarningColorBrushKey, DarkOnWarningColorBrushKey);
    public static Color OnWarningColor => GetThemeColorResource(LightOnWarningColorKey, DarkOnWarningColorKey);
    public static Brush PrimaryBrush => GetBrushResource(PrimaryColorBrushKey);
    public static Color PrimaryColor => GetColorResource(PrimaryColorKey);
    public static Brush SecondaryBrush => GetBrushResource(SecondaryColorBrushKey);
    /// <summary>
    /// Despite their Dark and Light suffixes, these read the fixed keys SecondaryColorBrushDark and
    /// SecondaryColorBrushLight and are not picked by any theme helper.
    /// </summary>
    public static Brush SecondaryBrushDark => GetBrushResource(SecondaryColorBrushDarkKey);
    public static Brush SecondaryBrushLight => GetBrushResource(SecondaryColorBrushLightKey);
    public static Color SecondaryColor => GetColorResource(SecondaryColorKey);
    public static Color SecondaryColorDark => GetColorResource(SecondaryColorDarkKey);
    public static Color SecondaryColorLight => GetColorResource(SecondaryColorLightKey);
    public static Brush SuccessBrush => GetThemeBrushResource(LightSuccessColorBrushKey, DarkSuccessColorBrushKey);
    public static Color SuccessColor => GetThemeColorResource(LightSuccessColorKey, DarkSuccessColorKey);
    public static Brush SurfaceAlternateBrush => GetThemeBrushResource(LightSurfaceAlternateColorBrushKey, DarkSurfaceAlternateColorBrushKey);
    public static Color SurfaceAlternateColor => GetThemeColorResource(LightSurfaceAlternateColorKey, DarkSurfaceAlternateColorKey);
    public static Brush SurfaceBrush => GetThemeBrushResource(LightSurfaceColorBrushKey, DarkSurfaceColorBrushKey);
    public static Color SurfaceColor => GetThemeColorResource(LightSurfaceColorKey, DarkSurfaceColorKey);
    public static Brush WarningBrush => GetThemeBrushResource(LightWarningColorBrushKey, DarkWarningColorBrushKey);
    public static Color WarningColor => GetThemeColorResource(LightWarningColorKey, DarkWarningColorKey);
    /// <summary>
    /// Each constant's value must equal the key the resource is stored under. Lookups use the
    /// string value, not the constant's name, so ActionThemeBrush finds the resource keyed
    /// ActionButtonColor. Renaming a constant is harmless, but changing its value breaks every
    /// lookup that uses it.
    /// </summary>
    public const string ActionThemeBrush = "ActionButtonColor";
    public const string BrightThemeBrush = "BrightThemeBrush";
    public const string DarkDividerOnSurfaceColorBrushKey = "DarkDividerOnSurfaceColorBrush";
    public const string DarkDividerOnSurfaceColorKey = "DarkDividerOnSurfaceColor";
    public const string DarkErrorColorBrushKey = "DarkErrorColorBrush";
    public const string DarkErrorColorKey = "DarkErrorColor";
    /// <summary>
    /// DarkestThemeBrushKey, DarkThemeBrushKey and ThemeBrushKey have no static property. They are
    /// read through the FindResource extensions below, which throw rather than fall back to black.
    /// </summary>
    public const string DarkestThemeBrushKey = "DarkestThemeBrush";
    public const string DarkIconOnSurfaceColorBrushKey = "DarkIconOnSurfaceColorBrush";
    public const string DarkIconOnSurfaceColorKey = "DarkIconOnSurfaceColor";
    public const string DarkInfoColorBrushKey = "DarkInfoColorBrush";
    public const string DarkInfoColorKey = "DarkInfoColor";
    public const string DarkOnErrorColorBrushKey = "DarkOnErrorColorBrush";
    public const string DarkOnErrorColorKey = "DarkOnErrorColor";
    public const string DarkOnInfoColorBrushKey = "DarkOnInfoColorBrush";
    public const string DarkOnInfoColorKey = "DarkOnInfoColor";
    public const string DarkOnSuccessColorBrushKey = "DarkOnSuccessColorBrush";
    public const string DarkOnSuccessColorKey = "DarkOnSuccessColor";
    public const string DarkOnSurfaceAlternateColorBrushKey = "DarkOnSurfaceAlternateColorBrush";
    public const string DarkOnSurfaceAlternateColorKey = "DarkOnSurfaceAlternateColor";
    public const string DarkOnSurfaceColorBrushKey = "DarkOnSurfaceColorBrush";
    public const string DarkOnSurfaceColorKey = "DarkOnSurfaceColor";
    public const string DarkOnWarningColorBrushKey = "DarkOnWarningColorBrush";
    public const string DarkOnWarningColorKey = "DarkOnWarningColor";
    public const string DarkSuccessColorBrushKey = "DarkSuccessColorBrush";
    public const string DarkSuccessColorKey = "DarkSuccessColor";
    public const string DarkSurfaceAlternateColorBrushKey = "DarkSurfaceAlternateColorBrush";
    public const string DarkSurfaceAlternateColorKey = "DarkSurfaceAlternateColor";
    public const string DarkSurfaceColorBrushKey = "DarkSurfaceColorBrush";
    public const string DarkSurfaceColorKey = "DarkSurfaceColor";
    public const string DarkThemeBrushKey = "DarkThemeBrush";
    public const string DarkWarningColorBrushKey = "DarkWarningColorBrush";
    public const string DarkWarningColorKey = "DarkWarningColor";
    public const string LightDividerOnSurfaceColorBrushKey = "LightDividerOnSurfaceColorBrush";
    public const string LightDividerOnSurfaceColorKey = "LightDividerOnSurfaceColor";
    public const string LightErrorColorBrushKey = "LightErrorColorBrush";
    public const string LightErrorColorKey = "LightErrorColor";
    public const string LightIconOnSurfaceColorBrushKey = "LightIconOnSurfaceColorBrush";
    public const string LightIconOnSurfaceColorKey = "LightIconOnSurfaceColor";
    public const string LightInfoColorBrushKey = "LightInfoColorBrush";
    public const string LightInfoColorKey = "LightInfoColor";
    public const string LightOnErrorColorBrushKey = "LightOnErrorColorBrush";
    public const string LightOnErrorColorKey = "LightOnErrorColor";
    public const string LightOnInfoColorBrushKey = "LightOnInfoColorBrush";
    public const string LightOnInfoColorKey = "LightOnInfoColor";
    public const string LightOnSuccessColorBrushKey = "LightOnSuccessColorBrush";
    public const string LightOnSuccessColorKey = "LightOnSuccessColor";
    public const string LightOnSurfaceAlternateColorBrushKey = "LightOnSurfaceAlternateColorBrush";
    public const string LightOnSurfaceAlternateColorKey = "LightOnSurfaceAlternateColor";
    public const string LightOnSurfaceColorBrushKey = "LightOnSurfaceColorBrush";
    public const string LightOnSurfaceColorKey = "LightOnSurfaceColor";
    public const string LightOnWarningColorBrushKey = "LightOnWarningColorBrush";
    public const string LightOnWarningColorKey = "LightOnWarningColor";
    public const string LightSuccessColorBrushKey = "LightSuccessColorBrush";
    public const string LightSuccessColorKey = "LightSuccessColor";
    public const string LightSurfaceAlternateColorBrushKey = "LightSurfaceAlternateColorBrush";
    public const string LightSurfaceAlternateColorKey = "LightSurfaceAlternateColor";
    public const string LightSurfaceColorBrushKey = "LightSurfaceColorBrush";
    public const string LightSurfaceColorKey = "LightSurfaceColor";
    public const string LightWarningColorBrushKey = "LightWarningColorBrush";
    public const string LightWarningColorKey = "LightWarningColor";
    /// <summary>
    /// These hold the strings MainBackground and ModernButton. Only those strings take part in the
    /// lookup.
    /// </summary>
    public const string MainBackground = "MainBackground";
    public const string ModernButtonStyle = "ModernButton";
    public const string OnPrimaryColorBrushKey = "OnPrimaryColorBrush";
    public const string OnPrimaryColorKey = "OnPrimaryColor";
    public const string OnSecondaryColorBrushKey = "OnSecondaryColorBrush";
    public const string OnSecondaryColorKey = "OnSecondaryColor";
    public const string PrimaryColorBrushKey = "PrimaryColorBrush";
    public const string PrimaryColorKey = "PrimaryColor";
    public const string SecondaryColorBrushDarkKey = "SecondaryColorBrushDark";
    public const string SecondaryColorBrushKey = "SecondaryColorBrush";
    public const string SecondaryColorBrushLightKey = "SecondaryColorBrushLight";
    public const string SecondaryColorDarkKey = "SecondaryColorDark";
    public const string SecondaryColorKey = "SecondaryColor";
    public const string SecondaryColorLightKey = "SecondaryColorLight";
    public const string ThemeBrushKey = "ThemeBrush";
    public const string ThemeColor = "ThemeColor";
    public const string ThemeIconBrush = "ThemeIconBrush";
    #endregion

    /// <summary>
    /// This is an extension on FrameworkElement so the icon brush is found with FindResource from
    /// resourceProvider's place in the element tree, which lets resources defined closer to that
    /// element override application ones. If no ThemeBrush is reachable, FindResource throws and no
    /// item is built. The brush is fetched once, so the icon keeps that brush after any later
    /// resource change.
    /// </summary>
    public static MenuItem CreateMenuItem(this FrameworkElement resourceProvider, string header, AppIcon appIcon, ICommand command)
    {
        // The margin is 2 on the left and 10 on the top, right and bottom. With a font size of 20,
        // this gives taller rows than a plain string header would.
        var headerText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 20,
            Margin = new Thickness(2, 10, 10, 10),
            Text = header
        };

        // The header is a TextBlock rather than the raw string, so the font size and margin set
        // above take effect. The AppIconView is centred in the MenuItem's icon slot.
        return new MenuItem
        {
            Header = headerText,
            Icon = new AppIconView
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Icon = appIcon,
                IconColor = resourceProvider.GetThemeBrush()
            },
            Command = command
        };
    }

    /// <summary>
    /// FindResource searches the element, its ancestors, then application and system resources. It
    /// throws ResourceReferenceKeyNotFoundException when the key is missing, and a value of another
    /// type makes the cast throw InvalidCastException. Use these when an exception is preferred
    /// over the silent black returned by the static properties.
    /// </summary>
    public static Brush GetActionThemeBrush(this FrameworkElement element) => (Brush)element.FindResource(ActionThemeBrush);
    public static Brush GetBrightThemeBrush(this FrameworkElement element) => (Brush)element.FindResource(BrightThemeBrush);
    public static Brush GetDarkestThemeBrush(this FrameworkElement element) => (Brush)element.FindResource(DarkestThemeBrushKey);
    public static Brush GetDarkThemeBrush(this FrameworkElement element) => (Brush)element.FindResource(DarkThemeBrushKey);
    public static Brush GetIconThemeBrush(this FrameworkElement element) => (Brush)element.FindResource(ThemeIconBrush);
    public static Brush GetMainBackgroundBrush(this FrameworkElement element) => (Brush)element.FindResource(MainBackground);
    /// <summary>
    /// The object stored under ModernButton must be a ControlTemplate for this cast to succeed.
    /// </summary>
    public static ControlTemplate GetModernButtonStyle(this FrameworkElement element) => (ControlTemplate)element.FindResource(ModernButtonStyle);
    /// <summary>
    /// This is the same lookup CreateMenuItem uses to tint menu icons.
    /// </summary>
    public static Brush GetThemeBrush(this FrameworkElement element) => (Brush)element.FindResource(ThemeBrushKey);

    /// <summary>
    /// The result is GetBrushResource(lightKey), so ErrorBrush comes from LightErrorColorBrush, or
    /// is black when that key is absent.
    /// </summary>
    public static Brush GetThemeBrushResource(string lightKey, string darkKey) => GetBrushResource(lightKey);

    /// <summary>
    /// The result is GetColorResource(lightKey), so ErrorColor comes from LightErrorColor, or is
    /// Colors.Black when that key is absent.
    /// </summary>
    public static Color GetThemeColorResource(string lightKey, string darkKey) => GetColorResource(lightKey);

    /// <summary>
    /// This reads only Application.Current.Resources, including its merged dictionaries, and never
    /// an element's local resources. The ResourceDictionary indexer returns null for an absent key.
    /// That null, a value that is not a Brush, or no running Application (Application.Current null,
    /// as in a unit test) all fall through the as cast to Brushes.Black. Brushes.Black is a frozen
    /// shared brush, so callers cannot modify it.
    /// </summary>
    private static Brush GetBrushResource(string key) =>
        Application.Current?.Resources[key] as Brush ?? Brushes.Black;

    /// <summary>
    /// Colors are stored boxed, so the is pattern unboxes a Color. A brush or any other object
    /// under the key, a missing key, or no Application all yield Colors.Black. Callers cannot tell
    /// that fallback from a resource that really is black.
    /// </summary>
    private static Color GetColorResource(string key) =>
        Application.Current?.Resources[key] is Color color ? color : Colors.Black;
}
