namespace Galsanex.Auth
{
    /// <summary>
    /// A model to encapsulate the data we need to login using a password
    /// </summary>
    public class LoginRequest
    {
        /// <summary>
        /// Sent together with the tenant and user name to sign in with a password.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// used for license validation
        /// </summary>
        public string MachineId { get; set; }

        /// <summary>
        /// Identifies which tenant the user name belongs to.
        /// </summary>
        public string TenantName { get; set; }

        public string UserName { get; set; }
    }
}
