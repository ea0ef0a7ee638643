/*
 * Wraps a LicenseAssignment for display in a list, forwarding its flags and adding a localized
 * product name and status line. The static helpers are public, so the details view model reuses
 * FormatStatus and shows the same text. The status line pairs a localized status word with a short
 * date. Which date it shows depends on whether the subscription has expired or is in a trial.
 */
using DorneBex.Licensing.Model; using Galsanex.Model;

namespace Galsanex.ViewModel;

public class LicenseAssignmentDisplayItem(LicenseAssignment licenseAssignment)
{
    public LicenseAssignment LicenseAssignment { get; } = licenseAssignment;

    public string LicenseName => DisplayLicenseName(LicenseAssignment);

    public bool IsSelected => LicenseAssignment.IsSelected;

    public bool SubscriptionIsExpired => LicenseAssignment.SubscriptionIsExpired;

    public bool SubscriptionIsExpiring => LicenseAssignment.SubscriptionIsExpiring;

    public bool InTrialPeriod => LicenseAssignment.InTrialPeriod;

    public DorneBex.WebApi.Shared.Models.Enums.TargetProduct TargetProduct => LicenseAssignment.TargetProduct;

    public string StatusText => FormatStatus(LicenseAssignment);

    /// <summary>
    /// Known products map to localized names; any other product falls back to the name carried by
    /// the license itself.
    /// </summary>
    public static string DisplayLicenseName(LicenseAssignment license) => license.TargetProduct switch
    {
        DorneBex.WebApi.Shared.Models.Enums.TargetProduct.Galsanex => Properties.StringResources.License_ProductNameGalsanex,
        DorneBex.WebApi.Shared.Models.Enums.TargetProduct.JuniperRtk => Properties.StringResources.License_ProductNameJuniperRtk,
        DorneBex.WebApi.Shared.Models.Enums.TargetProduct.Mirus => Properties.StringResources.License_ProductNameMirus,
        DorneBex.WebApi.Shared.Models.Enums.TargetProduct.Geode => Properties.StringResources.License_ProductNameGeode,
        _ => license.LicenseName
    };

    public static string FormatStatus(LicenseAssignment license)
    {
        var statusText = ToDisplayText(license.Status);
        // An expired subscription uses the "on" format with the expiration date, so it reads as
        // the status plus when it ended.
        if (license.SubscriptionIsExpired)
        {
            return string.Format(
                Properties.StringResources.LicenseAssignment_StatusOnFormat,
                statusText,
                FormatDate(license.ExpirationDate));
        }

        // A trial shows its trial end date, otherwise the expiration date is shown. TrialEndsAt
        // must be set whenever InTrialPeriod is true, or `.Value` throws.
        var displayDate = license.InTrialPeriod ? license.TrialEndsAt!.Value : license.ExpirationDate;
        return string.Format(
            Properties.StringResources.LicenseAssignment_StatusUntilFormat,
            statusText,
            FormatDate(displayDate));
    }

    /// <summary>
    /// Unmapped enum values fall back to the raw enum name rather than failing.
    /// </summary>
    public static string ToDisplayText(LicenseAssignmentStatus status) => status switch
    {
        LicenseAssignmentStatus.Valid => Properties.StringResources.LicenseStatus_Valid,
        LicenseAssignmentStatus.Revoked => Properties.StringResources.LicenseStatus_Revoked,
        LicenseAssignmentStatus.Expired => Properties.StringResources.LicenseStatus_Expired,
        LicenseAssignmentStatus.Perpetual => Properties.StringResources.LicenseStatus_Perpetual,
        LicenseAssignmentStatus.Trial => Properties.StringResources.LicenseStatus_Trial,
        _ => status.ToString()
    };

    /// <summary>
    /// "d" is the short date pattern of the current UI culture, so the output differs by locale.
    /// </summary>
    private static string FormatDate(DateTime date) => date.ToString("d", System.Globalization.CultureInfo.CurrentCulture);
}
