using DorneBex.Licensing.Services.Interfaces;
using DorneBex.WebApi.Shared.Models.Enums;

namespace Galsanex.SyncService;

/// <summary>
/// Stand-in for the licensing server's product and trial services in the sync service: the service
/// starts no trials (the app does), so every eligibility question goes unanswered.
/// </summary>
internal sealed class LicenseManagerService : ILicenseManagerService
{
	public Task<TrialEligibility?> ValidateTrialEligibilityAsync(string bearerToken, TargetProduct product)
	{
		return Task.FromResult<TrialEligibility?>(null);
	}
}
