namespace Mvvm.Core
{
    /// <summary>
    /// Platform the app runs on. Unspecified is the default value, zero.
    /// </summary>
    public enum ApplicationPlatform
    {
        Unspecified,

        Wpf,

        Android,
        AppleIos,
        Desktop,
        GalsanexMobile,
        Ios,
        Juno,
        Mac,
        MacOS,
        MapImportApp,
        Maui,
        Mobile,
        MobileAndroid,
        ScaleDevice,
        Tcp,
        Web,
        WinDesktop,
        Windows,
        iOS,
        mobile,
    }
}
