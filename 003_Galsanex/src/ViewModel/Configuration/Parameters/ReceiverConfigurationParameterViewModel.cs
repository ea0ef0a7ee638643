/*
 * Base for parameter view models that need their parameter typed as its concrete subclass. It
 * passes the parameter to the untyped base and keeps it in Parameter as T, so derived classes use
 * it without casts.
 */
using GARRINIX.Devices.Configurations;

namespace Galsanex.ViewModel.Configuration.Parameters
{
    public abstract class ReceiverConfigurationParameterViewModel<T> : ConfigurationParameterViewModel  where T : ConfigurationParameter
    {
        protected ReceiverConfigurationParameterViewModel(T parameter) : base(parameter)
        {
            Parameter = parameter;
        }

        public T Parameter { get; }
    }
}
