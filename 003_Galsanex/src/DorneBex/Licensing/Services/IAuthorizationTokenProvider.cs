using System.Threading.Tasks;
using DorneBex.DataSync.Abstractions.Services.Cloud;

namespace DorneBex.Licensing.Services.Interfaces
{
    /// <summary>
    /// Hands out bearer tokens for the cloud backend: a licensed one (needs a valid licence) or an
    /// unlicensed one (needs only a signed-in user).
    /// </summary>
    public interface IAuthorizationTokenProvider : Galsanex.Backend.Contracts.IGalsanexAuthorizationTokenProvider
    {
        Task<string> GetLicensedToken(ResilienceOptions options = null);

        Task<string> Galsanex.Backend.Contracts.IGalsanexAuthorizationTokenProvider.GetLicensedToken() => GetLicensedToken(null);

        Task<string> GetUnlicensedToken();

        /// <summary>
        /// The next licensed request fetches a fresh licence token instead of reusing this one.
        /// </summary>
        void MarkLicenseTokenAsStale();
    }
}
