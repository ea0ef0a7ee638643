/*
 * Passes a message about a detected offline device to async event handlers; the text is fixed at
 * construction.
 */
namespace Galsanex.Subscription
{
    public class DeviceOfflineDetectedEventArgs : AsyncEventArgs
    {
       private readonly string _message;

        public DeviceOfflineDetectedEventArgs(string message)
        {
            _message = message;
        }

        public string Message => _message;
    }
}
