namespace Galsanex.Model
{
    /// <summary>
    /// Valid is the zero value, so an uninitialized status reads as Valid.
    /// </summary>
    public enum LicenseAssignmentStatus
    {
        Valid,
        Revoked,
        Expired
    }
}
