/*
 * Event data naming the user account and license assignment for which a device limit was reached;
 * both ids are set once in the constructor and exposed read-only.
 */
using System;

namespace Galsanex.Subscription
{
    public class DeviceLimitReachedEventArgs : EventArgs
    {
        private readonly string _userAccountId;
        private readonly string _licenseAssignmentId;

        public DeviceLimitReachedEventArgs(string userAccountId, string licenseAssignmentId)
        {
            _userAccountId = userAccountId;
            _licenseAssignmentId = licenseAssignmentId;
        }

        public string UserAccountId => _userAccountId;

        public string LicenseAssignmentId => _licenseAssignmentId;
    }
}
