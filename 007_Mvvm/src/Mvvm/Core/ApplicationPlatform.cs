namespace Mvvm.Core
{
    /// <summary>
    /// Platform the app runs on. Unspecified is the default value, zero. The other names that code
    /// compares with are the same values: the desktop names mean Wpf, the mobile names Android, the
    /// iOS names AppleIos; each follows its member, so ToString gives the member's own name.
    /// </summary>
    public enum ApplicationPlatform
    {
        Unspecified,

        Wpf,
        Desktop = Wpf,
        WinDesktop = Wpf,
        Windows = Wpf,

        Android,
        GalsanexMobile = Android,
        Mobile = Android,
        MobileAndroid = Android,
        mobile = Android,
        AppleIos,
        Ios = AppleIos,
        iOS = AppleIos,
        Juno,
        Mac,
        MacOS,
        MapImportApp,
        Maui,
        ScaleDevice,
        Tcp,
        Web,
    }
}
