/*
 * Subscription lifecycle states; Active is zero, so an unset value reads as Active.
 */
namespace Galsanex.Model
{
    public enum SubscriptionState
    {
        Active,
        Canceled,
        Expired
    }
}
