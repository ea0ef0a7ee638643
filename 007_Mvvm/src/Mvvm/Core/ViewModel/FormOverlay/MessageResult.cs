/*
 * Outcome of a message form: None, OK or Cancel, with None as the default.
 */
namespace Mvvm.Core.ViewModel.FormOverlay
{
    public enum MessageResult
    {
        None,
        OK,
        Cancel
    }
}
