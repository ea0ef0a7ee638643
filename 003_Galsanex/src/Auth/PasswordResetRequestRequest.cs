namespace Galsanex.Auth
{
    /// <summary>
    /// A model to encapsulate the data we need to generate a password reset link for a user
    /// </summary>
    public class PasswordResetRequestRequest
    {
        /// <summary>
        /// Tenant for which to generate the reset link.
        /// </summary>
        public string TenantName { get; set; }
    }
}
