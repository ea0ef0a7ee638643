/*
 * Event data carrying a single status string, fixed at construction.
 */
namespace GARRINIX;

public class StatusChangedEventArgs : EventArgs
{
    public StatusChangedEventArgs(string status)
    {
        Status = status;
    }

    public string Status { get; }
}
