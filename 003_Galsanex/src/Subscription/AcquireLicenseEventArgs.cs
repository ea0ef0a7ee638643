/*
 * Carries to async event handlers whether a license acquisition succeeded, set once at
 * construction.
 */
namespace Galsanex.Subscription
{
    public class AcquireLicenseEventArgs : AsyncEventArgs
    {
        private readonly bool _succeded;

        public AcquireLicenseEventArgs(bool succeded)
        {
            _succeded = succeded;
        }

        public bool Succeeded => _succeded;
    }
}
