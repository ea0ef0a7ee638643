namespace Galsanex.Messaging
{
    /// <summary>
    /// An application-wide event sent through the messenger, named by an int (a
    /// <see cref="WellKnownEvent"/> value).
    /// </summary>
    public class IntEventMessage(int value)
    {
        public int Value { get; } = value;
    }
}
