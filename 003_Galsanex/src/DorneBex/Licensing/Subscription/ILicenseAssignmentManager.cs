using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DorneBex.WebApi.Shared.Models.Enums;
using Galsanex.Model;
using Galsanex.Subscription;

namespace DorneBex.Licensing.Subscription.EventArgs
{
    /// <summary>
    /// The licence assignments of one product: acquiring and releasing licences on this device.
    /// </summary>
    public interface ILicenseAssignmentManager
    {
        TargetProduct TargetProduct { get; }

        /// <summary>
        /// The selected licence assignment of the active user (of this product where one is
        /// selected for it), or null.
        /// </summary>
        LicenseAssignment SelectedLicense { get; }

        event EventHandler<SelectedLicenseChangedEventArgs> SelectedLicenseChanged;

        /// <summary>
        /// The licence assignments of the user were fetched again.
        /// </summary>
        event EventHandler<AsyncEventArgs> LicenseAssignmentsUpdated;

        event EventHandler<AcquireLicenseEventArgs> AcquireLicenseCompleted;

        /// <summary>
        /// Gets a licence token for the assignment and selects it; null when no token came back.
        /// </summary>
        Task<LicenseToken> AcquireAndActivateLicense(LicenseAssignment licenseAssignment);

        /// <summary>
        /// Acquires a licence token for the assignment on this device and activates it
        /// (<see cref="AcquireAndActivateLicense"/> without the token).
        /// </summary>
        Task ActivateLicenseAsync(LicenseAssignment licenseAssignment);

        /// <summary>
        /// Releases the licence on a device, this one when no device id is given.
        /// </summary>
        Task DeactivateLicenseAsync(LicenseAssignment licenseAssignment, string deviceId = null);

        Task FetchAndMergeLicenseAssignmentsAsync(UserAccount userAccount);

        Task<IEnumerable<DeviceDetails>> FetchDevicesAsync(LicenseAssignment licenseAssignment);

        void MarkLicenseTokenAsStale();
    }
}
