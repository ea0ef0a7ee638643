namespace Galsanex.Auth
{
    /// <summary>
    /// A model to encapsulate the data we need to change the password using a password reset token
    /// </summary>
    public class PasswordResetRequest
    {
        /// <summary>
        /// Set only after the token has been validated.
        /// </summary>
        public string NewPassword { get; set; }

        /// <summary>
        /// Tenant in which the token was issued.
        /// </summary>
        public string TenantName { get; set; }

        public string Token { get; set; }
    }
}
