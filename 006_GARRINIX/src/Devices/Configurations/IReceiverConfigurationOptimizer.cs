using System.Threading.Tasks;

namespace GARRINIX.Devices.Configurations
{
    /// <summary>
    /// A receiver configuration that can tell whether the receiver is set up for the best data
    /// capture, and set it up so.
    /// </summary>
    public interface IReceiverConfigurationOptimizer
    {
        Task<bool> IsOptimallyConfigured(IGnssReceiver receiver);

        Task ConfigureOptimally(IGnssReceiver receiver);
    }
}
