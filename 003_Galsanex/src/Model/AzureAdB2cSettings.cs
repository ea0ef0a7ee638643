/*
 * Holds the values needed to sign in against an Azure AD B2C tenant: the client id, the requested
 * scopes, and a sign-in authority that is built once in the constructor from the tenant name and
 * tenant id.
 */
namespace Galsanex.Model
{
    public struct AzureAdB2cSettings
    {
        readonly string _tenantName;
        readonly string _tenantId;
        readonly string _clientId;
        readonly string _policySignin;
        readonly string[] _scopes;
        readonly string _authorityBase;

        public AzureAdB2cSettings(string tenantName, string tenantId, string clientId, string policySignin, string[] scopes)
        {
            _tenantName = tenantName;
            _tenantId = tenantId;
            _clientId = clientId;
            _policySignin = policySignin;
            _scopes = scopes;

            // The trailing slash lets AuthroritySigning append the sign-in policy name directly to
            // this base.
            _authorityBase = $"https://{_tenantName}.b2clogin.com/tfp/{_tenantId}/";
        }//constructor

        public string ClientId => _clientId;
        public string AuthroritySigning => _authorityBase + _policySignin;
        public string[] Scopes => _scopes;
    }//AzureAdB2cSettings
}//ns
