namespace Galsanex.Views.Controls
{
    /// <summary>
    /// When a button shows: always, only while it has a command, or only while that command can
    /// execute.
    /// </summary>
    public enum ButtonVisibility
    {
        Always,
        HasCommand,
        HasCommandAndCanExecute
    }
}
