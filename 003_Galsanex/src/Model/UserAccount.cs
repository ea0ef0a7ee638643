using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Galsanex.Model
{
    public class UserAccount
    {
        private bool _isActive = false;
        private List<LicenseAssignment> _licenseAssignments;

        /// <summary>
        /// The user account ID
        /// </summary>
        public string UserAccountId { get; }

        /// <summary>
        /// The user's name
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The user's full name, as shown for the account (the same as <see cref="Name"/>).
        /// </summary>
        [JsonIgnore]
        public string FullName => Name;

        /// <summary>
        /// The user's emails
        /// </summary>
        public IEnumerable<string> Emails { get; }

        /// <summary>
        /// The user's license assignments
        /// </summary>
        public IReadOnlyList<LicenseAssignment> LicenseAssignments
        {
            get
            {
                return _licenseAssignments;
            }
            set
            {
                // Every assignment must belong to this account, so a mixed list is rejected whole
                // and the current list stays unchanged.
                if (value.Any(l => l.UserAccountId != UserAccountId))
                {
                    throw new ArgumentException("One or more license assignments have mis-matching user account ids");
                }

                // Copied into a new list, so later changes to the caller's collection do not reach
                // this account.
                _licenseAssignments = value.ToList();
            }
        }

        /// <summary>
        /// Whether or not the user is active
        /// </summary>
        public bool IsActive
        {
            get
            {
                return _isActive;
            }
        }

        /// <summary>
        /// Convenience method for retrieving the first (typically, only) assigned email
        /// </summary>
        [JsonIgnore]
        public string? Email
        {
            get
            {
                // Null when the account has no emails.
                return Emails.FirstOrDefault();
            }
        }

        /// <summary>
        /// Convenience method for retrieving the selected license
        /// </summary>
        [JsonIgnore]
        public LicenseAssignment? SelectedLicense
        {
            get
            {
                var licenseAssignments = LicenseAssignments;

                // Null when no assignment is selected; the selection methods keep at most one
                // selected.
                return licenseAssignments?.FirstOrDefault(l => l.IsSelected);
            }
        }

        /// <summary>
        /// Creates a new instance of a UserAccount
        /// </summary>
        /// <param name="userAccountId">The user account id</param>
        /// <param name="name">The user's name</param>
        /// <param name="emails">The user's emails</param>
        /// <param name="licenseAssignments">The license assignments that have been made for this user</param>
        public UserAccount(string userAccountId, string name, IEnumerable<string> emails, IEnumerable<LicenseAssignment>? licenseAssignments = default, bool isActive = false)
        {
            UserAccountId = userAccountId;
            Name = name;
            Emails = emails;
            // A null argument becomes an empty list, so the lookups below never meet a null list.
            _licenseAssignments = licenseAssignments?.ToList() ?? new List<LicenseAssignment>();
            _isActive = isActive;
        }

        /// <summary>
        /// Sets the account to "active", indicating that it's been downloaded to the device
        /// </summary>
        public void ActivateAccount()
        {
            _isActive = true;
        }

        /// <summary>
        /// Sets the account to "inactive"
        /// </summary>
        public void DeactivateAccount()
        {
            _isActive = false;
        }

        /// <summary>
        /// Adds a license token to this account
        /// </summary>
        /// <param name="licenseToken">The license token to add</param>
        /// <param name="setAsActive">Whether or not the license token is the "active" token</param>
        public void AddLicenseToken(LicenseToken licenseToken, bool setAsActive = false)
        {
            // Single throws if no assignment, or more than one, has the token's assignment ID. Any
            // earlier token on that assignment is replaced.
            _licenseAssignments.Single(la => la.LicenseAssignmentId == licenseToken.LicenseAssignmentId).LicenseToken = licenseToken;

            if (setAsActive)
            {
                SetSelectedLicenseAssignment(licenseToken.LicenseAssignmentId);
            }
        }

        /// <summary>
        /// Sets the selected license assignment
        /// </summary>
        /// <param name="licenseAssignmentId">The license assignment Id to mark the active license</param>
        /// <exception cref="InvalidOperationException">Thrown if you try to set the assigned license active when that assignment does not have a license token</exception>
        public void SetSelectedLicenseAssignment(string licenseAssignmentId)
        {
            // The missing-token check runs before anything is deselected, so a failed call leaves
            // the current selection as it was.
            var newMainLicense = _licenseAssignments.Single(la => la.LicenseAssignmentId == licenseAssignmentId);

            if (newMainLicense.LicenseToken == null)
            {
                throw new InvalidOperationException("This assigned license does not have a license token");
            }

            // The old selection is cleared before the new one is set. If the target is already
            // selected, it is deselected and then selected again. SingleOrDefault throws if two
            // assignments are already selected.
            DeselectLicenseAssignment(_licenseAssignments.SingleOrDefault(la => la.IsSelected)?.LicenseAssignmentId);

            newMainLicense.SelectLicenseAssignment();
        }

        /// <summary>
        /// Removes a license token from the account (typically, when removing access to the data on this device)
        /// </summary>
        /// <param name="licenseAssignmentId">The license assignment Id</param>
        public void RemoveLicenseToken(string licenseAssignmentId)
        {
            var assignedLicense = _licenseAssignments.Single(la => la.LicenseAssignmentId == licenseAssignmentId);
            assignedLicense.LicenseToken = null;
            // Also deselected here, so a selected assignment always holds a token.
            DeselectLicenseAssignment(licenseAssignmentId);
        }

        private void DeselectLicenseAssignment(string? licenseAssignmentId)
        {
            // Passing an ID that matches no assignment does nothing.
            var existingMainLicense = _licenseAssignments.SingleOrDefault(la => la.LicenseAssignmentId == licenseAssignmentId);
            existingMainLicense?.DeselectLicenseAssignment();
        }
    }
}
