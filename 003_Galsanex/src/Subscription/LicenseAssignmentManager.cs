/*
 * Presents one target product's licence assignments on top of a shared AccountManager. Queries
 * read the manager's active account. Commands pass the assignment's user account id and assignment
 * id on to the manager. The manager's three events are re-raised with this object as sender.
 * Acquiring a token and reading it back are two calls in sequence: the token comes from a fresh
 * fetch of the user's assignments, not from the acquire call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.Licensing.Subscription.EventArgs;
using DorneBex.WebApi.Shared.Models.Enums;
using Galsanex.Model;

namespace Galsanex.Subscription
{
    /// <summary>
    /// The licence assignments of one product, handled through the account manager.
    /// </summary>
    internal sealed class LicenseAssignmentManager : ILicenseAssignmentManager
    {
        private readonly AccountManager _accountManager;

        public LicenseAssignmentManager(AccountManager accountManager, TargetProduct targetProduct)
        {
            _accountManager = accountManager;
            TargetProduct = targetProduct;
            // From here on, every raise of these three events on the account manager also reaches
            // this instance's handlers below.
            _accountManager.SelectedLicenseChanged += OnSelectedLicenseChanged;
            _accountManager.AcquireLicenseCompleted += OnAcquireLicenseCompleted;
            _accountManager.LicenseAssignmentsUpdated += OnLicenseAssignmentsUpdated;
        }

        public TargetProduct TargetProduct { get; }

        /// <summary>
        /// Prefers a selected assignment for this product and falls back to a selected assignment
        /// of any product. The result is null when there is no active account, no assignment list
        /// or nothing selected.
        /// </summary>
        public LicenseAssignment SelectedLicense =>
            _accountManager.ActiveAccount?.LicenseAssignments?.FirstOrDefault(a => a.IsSelected && a.TargetProduct == TargetProduct)
            ?? _accountManager.ActiveAccount?.LicenseAssignments?.FirstOrDefault(a => a.IsSelected);

        public event EventHandler<SelectedLicenseChangedEventArgs> SelectedLicenseChanged;

        public event EventHandler<AcquireLicenseEventArgs> AcquireLicenseCompleted;

        public event EventHandler<AsyncEventArgs> LicenseAssignmentsUpdated;

        /// <summary>
        /// The acquire call's own result is not used. After it completes, the user's assignments
        /// are fetched again and the token is read from the entry with the same assignment id, so
        /// the result is null when that entry is missing or has no token.
        /// </summary>
        public async Task<LicenseToken> AcquireAndActivateLicense(LicenseAssignment licenseAssignment)
        {
            await _accountManager.AcquireLicenseTokenAsync(licenseAssignment.UserAccountId, licenseAssignment.LicenseAssignmentId);
            var assignments = await _accountManager.GetLicenseAssignmentsByUserIdAsync(licenseAssignment.UserAccountId);
            return assignments.FirstOrDefault(a => a.LicenseAssignmentId == licenseAssignment.LicenseAssignmentId)?.LicenseToken;
        }

        /// <summary>
        /// Activation is the acquire-and-read above with the token discarded.
        /// </summary>
        public Task ActivateLicenseAsync(LicenseAssignment licenseAssignment) => AcquireAndActivateLicense(licenseAssignment);

        /// <summary>
        /// A null deviceId is passed on to the account manager unchanged.
        /// </summary>
        public Task DeactivateLicenseAsync(LicenseAssignment licenseAssignment, string deviceId = null)
            => _accountManager.DeactivateLicenseAsync(licenseAssignment.UserAccountId, licenseAssignment.LicenseAssignmentId, deviceId);

        /// <summary>
        /// Passes only the account's id to the manager's fetch; this method does no merging of its
        /// own.
        /// </summary>
        public Task FetchAndMergeLicenseAssignmentsAsync(UserAccount userAccount)
            => _accountManager.FetchLicenseAssignmentsAsync(userAccount.UserAccountId);

        public Task<IEnumerable<DeviceDetails>> FetchDevicesAsync(LicenseAssignment licenseAssignment)
            => _accountManager.FetchDevicesAsync(licenseAssignment.UserAccountId, licenseAssignment.LicenseAssignmentId);

        /// <summary>
        /// Uses the same product-first selection as SelectedLicense; when nothing is selected, the
        /// manager receives a null id.
        /// </summary>
        public void MarkLicenseTokenAsStale()
        {
            var selected = _accountManager.ActiveAccount?.LicenseAssignments?.FirstOrDefault(a => a.IsSelected && a.TargetProduct == TargetProduct)
                ?? _accountManager.ActiveAccount?.LicenseAssignments?.FirstOrDefault(a => a.IsSelected);
            _accountManager.MarkLicenseTokenAsStale(selected?.LicenseAssignmentId);
        }

        private void OnSelectedLicenseChanged(object sender, AsyncEventArgs e)
        {
            var account = _accountManager.ActiveAccount;
            // The selection reported here is the first selected assignment of the account,
            // whatever its product.
            var selected = account?.LicenseAssignments?.FirstOrDefault(a => a.IsSelected);
            // The account manager's raise waits for the async work of this manager's handlers.
            _ = e.HandleAsync(() => SelectedLicenseChanged.InvokeAsync(this, new SelectedLicenseChangedEventArgs(TargetProduct, account?.UserAccountId, selected?.LicenseAssignmentId)));
        }

        private void OnLicenseAssignmentsUpdated(object sender, AsyncEventArgs e)
        {
            // The same args object is passed through, so handlers of this event share it with the
            // account manager's raise.
            LicenseAssignmentsUpdated?.Invoke(this, e);
        }

        private void OnAcquireLicenseCompleted(object sender, AcquireLicenseEventArgs e)
        {
            AcquireLicenseCompleted?.Invoke(this, e);
        }
    }
}
