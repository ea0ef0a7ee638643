namespace DorneBex.Licensing.Subscription
{
    /// <summary>
    /// Trial subscriptions of the signed-in user; the screens that offer a trial take it.
    /// </summary>
    public interface ITrialManager
    {
    }
}
