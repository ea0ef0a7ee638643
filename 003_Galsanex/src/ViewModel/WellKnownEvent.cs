namespace Galsanex.Messaging
{
    /// <summary>
    /// Events that <see cref="IntEventMessage"/> carries.
    /// </summary>
    public enum WellKnownEvent
    {
        /// <summary>
        /// A screen's layout changed (for example items were added to a list) and views should
        /// measure again.
        /// </summary>
        OnLayoutUpdated
    }
}
