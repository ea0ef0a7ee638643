namespace DorneBex.Licensing.Subscription
{
    /// <summary>
    /// Trial subscriptions of the signed-in user, as the container serves them to the screens that
    /// offer a trial. Those screens call none of its members, so it holds none.
    /// </summary>
    public sealed class TrialManager : ITrialManager
    {
    }
}
