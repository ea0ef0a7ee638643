/*
 * Runs the licence flow at application start in one asynchronous call.
 */
using System.Threading.Tasks;

namespace Galsanex.Subscription
{
    public interface ILicenseFlowManager
    {
        Task RunStartupFlowAsync();
    }
}
