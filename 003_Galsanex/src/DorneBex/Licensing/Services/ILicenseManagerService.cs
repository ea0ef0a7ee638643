using System.Threading.Tasks;
using DorneBex.WebApi.Shared.Models.Enums;

namespace DorneBex.Licensing.Services.Interfaces
{
    /// <summary>
    /// The licensing server's product and trial services.
    /// </summary>
    public interface ILicenseManagerService
    {
        /// <summary>
        /// Asks the licensing server whether the signed-in user (bearer token) may start a trial of
        /// the product. Null when the server gives no answer.
        /// </summary>
        Task<TrialEligibility?> ValidateTrialEligibilityAsync(string bearerToken, TargetProduct product);
    }

    /// <summary>
    /// The licensing server's answer to a trial eligibility check.
    /// </summary>
    public class TrialEligibility
    {
        public bool CouponValid { get; set; }
    }
}
