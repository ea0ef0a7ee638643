/*
 * Carries to async event handlers whether a subscription trial activation succeeded; the flag is
 * fixed at construction.
 */
namespace Galsanex.Subscription
{
    public class ActivateSubscriptionTrialEventArgs : AsyncEventArgs
    {
        private readonly bool _successful;

        public ActivateSubscriptionTrialEventArgs(bool successful)
        {
            _successful = successful;
        }

        public bool Successful => _successful;
    }
}
