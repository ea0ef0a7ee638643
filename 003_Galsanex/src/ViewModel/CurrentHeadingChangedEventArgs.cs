/*
 * Event data that reports a new heading value to subscribers.
 */
namespace Galsanex.ViewModel;

public class CurrentHeadingChangedEventArgs : EventArgs
{
    public CurrentHeadingChangedEventArgs(double heading)
    {
        Heading = heading;
    }

    public double Heading { get; }
}
