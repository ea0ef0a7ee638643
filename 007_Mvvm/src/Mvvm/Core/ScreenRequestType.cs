namespace Mvvm.Core
{
    /// <summary>
    /// Tells a full screen request apart from a dialog request.
    /// </summary>
    public enum ScreenRequestType
    {
        Screen,
        Dialog
    }
}
