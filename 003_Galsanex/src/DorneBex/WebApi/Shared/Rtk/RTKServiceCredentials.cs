namespace DorneBex.WebApi.Shared.Rtk
{
    /// <summary>
    /// The sign-in the RTK correction service issues for an account.
    /// </summary>
    public sealed record RTKServiceCredentials(string Username, string Password);
}
