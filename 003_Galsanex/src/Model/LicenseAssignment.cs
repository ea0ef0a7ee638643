/*
 * Holds one licence assignment with its plan, owner, dates and subscription state, and derives
 * validity, trial and expiry warnings from them on each read. JsonIgnore marks these computed
 * properties. A LicenseToken attaches only when its LicenseAssignmentId matches this assignment's,
 * and selecting the assignment needs a token first.
 */
using System;
using Newtonsoft.Json;
using DorneBex.WebApi.Shared.Models.Enums;

namespace Galsanex.Model;

public class LicenseAssignment
{
    private LicenseToken? _licenseToken;
    private bool _isSelected;

    public string LicenseAssignmentId { get; }

    public string? SubscriptionId { get; }

    public string UserAccountId { get; }

    public string PlanName { get; }

    public string? Tier { get; }

    public string? LicenseName { get; }

    public string OwnerDisplayName { get; }

    public string OwnerEmail { get; }

    public bool IsOwner { get; }

    public DateTime ExpirationDate { get; }

    /// <summary>
    /// Left out of serialized JSON when there is no trial end.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public DateTime? TrialEndsAt { get; }

    public SubscriptionState? SubscriptionState { get; }

    public string? State { get; }

    /// <summary>
    /// The product the licence is issued for, as the licensing server reports it.
    /// </summary>
    public TargetProduct TargetProduct { get; set; }

    [JsonIgnore]
    public LicenseAssignmentStatus Status
    {
        get
        {
            // Only the expiration date counts; trial and cancellation don't change this status.
            return !SubscriptionIsExpired
                ? LicenseAssignmentStatus.Valid
                : LicenseAssignmentStatus.Expired;
        }
    }

    public LicenseToken? LicenseToken
    {
        get => _licenseToken;
        set
        {
            // Null detaches the token; a token for a different assignment id throws and the
            // current token stays.
            if (value == null || value.LicenseAssignmentId == LicenseAssignmentId)
            {
                _licenseToken = value;
            }
            else
            {
                throw new ArgumentException("License token does not correspond to this license assignment. License Assignment Id's do not match");
            }

        }
    }

    [JsonIgnore]
    public bool InTrialPeriod
    {
        get
        {
            if (TrialEndsAt != null)
            {
                //If the current date is greater than the trial expiration date, then it's expired. 

                return DateTime.UtcNow < TrialEndsAt;
            }

            return false;
        }
    }

    public bool IsSelected => _isSelected;

    [JsonIgnore]
    public bool SubscriptionIsExpiring
    {
        get
        {
            // Both conditions are needed. A canceled subscription expiring in 10 days gives true;
            // an active one gives false. Already-passed dates give negative days and also count.
            var daysTilExpiration = DaysBetween(DateTime.Today, ExpirationDate);

            if (daysTilExpiration <= 14 && SubscriptionState == Model.SubscriptionState.Canceled)
            {
                return true;
            }

            return false;
        }
    }

    [JsonIgnore]
    public bool SubscriptionIsExpired => DateTime.UtcNow >= ExpirationDate;

    [JsonIgnore]
    public bool IsCanceled => SubscriptionState == Model.SubscriptionState.Canceled;

    [JsonIgnore]
    public bool HasLicenseToken => LicenseToken != null;

    public LicenseAssignment(string licenseAssignmentId, string userAccountId, string? subscriptionId,
                             string planName, string? licenseName, string? tier, string ownerDisplayName, string ownerEmail,
                             bool isOwner, DateTime expirationDate, DateTime? trialEndsAt, string? state, LicenseToken? licenseToken = null,
                             bool isSelected = false)
    {
        SubscriptionId = subscriptionId;
        LicenseAssignmentId = licenseAssignmentId;
        UserAccountId = userAccountId;
        Tier = tier;
        ExpirationDate = expirationDate;
        TrialEndsAt = trialEndsAt;
        State = state;

        // Parsed case-insensitively, so "canceled" gives Canceled. Blank or unrecognized text
        // leaves SubscriptionState null while State keeps the raw string.
        if (!string.IsNullOrWhiteSpace(state) && Enum.TryParse(state, true, out SubscriptionState parsedState))
        {
            SubscriptionState = parsedState;
        }

        PlanName = planName;
        LicenseName = licenseName;
        OwnerDisplayName = ownerDisplayName;
        OwnerEmail = ownerEmail;
        IsOwner = isOwner;

        // Assigned to the field directly, so the setter's id match isn't applied here.
        _licenseToken = licenseToken;
        _isSelected = isSelected;
    }

    public void SelectLicenseAssignment()
    {
        // Selection needs an attached token; DeselectLicenseAssignment has no such requirement.
        if (_licenseToken == null)
        {
            throw new InvalidOperationException("Cannot activate license. License token does not exists for this assigned license");
        }

        _isSelected = true;
    }

    public void DeselectLicenseAssignment()
    {
        _isSelected = false;
    }

    private double DaysBetween(DateTime today, DateTime expiration)
    {
        // Fractional days, negative once expiration has passed.
        var daysTilExpiration = expiration.Subtract(today).TotalDays;

        return daysTilExpiration;
    }
}
