namespace Galsanex.Auth
{
    /// <summary>
    /// A model to encapsulate the data we need to validate a password reset token
    /// </summary>
    public class PasswordResetTokenValidateRequest
    {
        /// <summary>
        /// Tenant against which the token is checked.
        /// </summary>
        public string TenantName { get; set; }

        /// <summary>
        /// Token received in the reset link.
        /// </summary>
        public string Token { get; set; }
    }
}
