namespace Galsanex.Model
{
    /// <summary>
    /// Valid is the zero value, so an uninitialized status reads as Valid.
    /// </summary>
    public enum LicenseAssignmentStatus
    {
        Valid,
        Revoked,
        Expired,
        /// <summary>
        /// A licence without an end date; shown as such, it is not Valid for the checks that ask for Valid.
        /// </summary>
        Perpetual,
        /// <summary>
        /// A trial licence; shown as such, it is not Valid for the checks that ask for Valid.
        /// </summary>
        Trial,
        /// <summary>
        /// Revoked by the account that holds the licence; refused like Revoked.
        /// </summary>
        RevokedByAccount,
        /// <summary>
        /// Revoked by an administrator of the subscription; refused like Revoked.
        /// </summary>
        RevokedByAdmin
    }
}
