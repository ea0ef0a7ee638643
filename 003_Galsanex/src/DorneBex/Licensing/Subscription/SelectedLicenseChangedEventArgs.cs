namespace DorneBex.Licensing.Subscription.EventArgs
{
    /// <summary>
    /// The selected licence of a user changed (selected, acquired or released).
    /// </summary>
    public class SelectedLicenseChangedEventArgs : System.AsyncEventArgs
    {
        public SelectedLicenseChangedEventArgs(DorneBex.WebApi.Shared.Models.Enums.TargetProduct targetProduct, string userAccountId, string licenseAssignmentId)
        {
            TargetProduct = targetProduct;
            UserAccountId = userAccountId;
            LicenseAssignmentId = licenseAssignmentId;
        }

        public DorneBex.WebApi.Shared.Models.Enums.TargetProduct TargetProduct { get; }

        public string UserAccountId { get; }

        /// <summary>
        /// Null when no licence is selected.
        /// </summary>
        public string LicenseAssignmentId { get; }
    }
}
