/*
 * Builds a read-only view of a Hemisphere receiver's subscription state: the serial number, the
 * expiring subscriptions with their date, and the permanent features. Refresh queries the receiver
 * and fills three display-text parameters. Save writes nothing to the device; it only sets a flag
 * so the next Refresh re-reads subscription and receiver info instead of using cached values.
 * DisplayTextConfigurationParameter is the simple text holder that those parameters use.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GARRINIX.Devices.Configurations;

namespace GARRINIX.Devices.Hemisphere
{
    internal class HemisphereSubscriptionConfiguration : ReceiverConfiguration
    {
        private DisplayTextConfigurationParameter _activationsAndSubscriptionsParameter;
        private DisplayTextConfigurationParameter _expiringSubscriptionsParameter;
        private DisplayTextConfigurationParameter _receiverSerialNumberParameter;
        /// <summary>
        /// Starts true so the first Refresh queries the receiver. Refresh clears it and Save sets
        /// it again.
        /// </summary>
        private bool _forceRefresh = true;

        public HemisphereSubscriptionConfiguration() : base(13)
        {
            DisplayName = "Activations and Subscriptions";
            Description = "View and configure receiver activations and subscriptions.";

            _activationsAndSubscriptionsParameter = new DisplayTextConfigurationParameter("Active")
            {
                Description = "Activations and subscriptions active on this receiver."
            };
            Parameters.Add(_activationsAndSubscriptionsParameter);

            _expiringSubscriptionsParameter = new DisplayTextConfigurationParameter("Expiration")
            {
                Description = "Currently active subscriptions will expire on this date."
            };
            Parameters.Add(_expiringSubscriptionsParameter);

            _receiverSerialNumberParameter = new DisplayTextConfigurationParameter("ESN")
            {
                Description = "Electronic Serial Number for the receiver in this Geode"
            };
            Parameters.Add(_receiverSerialNumberParameter);
        }

        public override async Task Refresh(IGnssReceiver receiver)
        {
            var hemisphere = (HemisphereReceiver) receiver;
            var activeConfig = await hemisphere.GetValidActiveConfiguration(true).ConfigureAwait(false);
            // Without a valid active configuration the section is disabled, and the parameters
            // keep whatever text they already had.
            if (activeConfig == null)
            {
                IsEnabled = false;
                return;
            }

            IsEnabled = true;

            if (_forceRefresh)
            {
                await hemisphere.RetrieveJkShowSubscriptionInfo().ConfigureAwait(false);
            }

            // Receiver info is also requested again when the cached serial number is missing, even
            // without a forced refresh.
            if (_forceRefresh || string.IsNullOrWhiteSpace(hemisphere.ReceiverInfo?.SerialNumber))
            {
                await hemisphere.SendCommandWithSilentFailure(HemisphereCommands.ReceiverInfo).ConfigureAwait(false);
            }

            _forceRefresh = false;
            _receiverSerialNumberParameter.DisplayText = hemisphere.ReceiverInfo.SerialNumber;

            // Display the expiring features differently than the permanent features
            var activeSubscriptions = hemisphere.ActiveSubscription.AllActive;
            var expiringDate = hemisphere.ActiveSubscription.SubscriptionsExpirationDate;
            // Only the expirable bits of the active set are shown with a date. Once that date is
            // in the past, the wording switches from "will expire" to "expired on".
            var expiringSubscriptions = activeSubscriptions & SubscriptionFeatures.ExpirableSubscriptions;
            var isExpired = expiringDate < DateTime.Now;
            var expirationString = isExpired ? "expired on" : "will expire";
            // A date more than 25 years from the current year counts as no real expiration, as
            // does an empty expirable set, and both show the None text. Otherwise the text is the
            // feature names, the wording and the month, day and year.
            _expiringSubscriptionsParameter.DisplayText =
                Math.Abs(expiringDate.Year - DateTime.Now.Year) > 25 || expiringSubscriptions == SubscriptionFeatures.None
                    ? SubscriptionFeatures.None.ToFriendlyString()
                    : $"{expiringSubscriptions.ToFriendlyString()} {expirationString} {expiringDate:MMMM d, yyyy}";

            // Display either the expiring (in the past) OR permanent subscriptions
            var permanentSubscriptions = new List<string>();
            // Downgrade features are listed first, ahead of the active permanent ones.
            if (hemisphere.ActiveSubscription.DowngradeFeatures > 0)
            {
                permanentSubscriptions.AddRange(hemisphere.ActiveSubscription.DowngradeFeatures.ToFriendlyStringCollection());
            }

            // Once the expiration date has passed, expirable features are dropped from the
            // permanent list. Before that they appear in both parameters.
            var permanentActiveSubcriptions = isExpired ? activeSubscriptions & ~expiringSubscriptions : activeSubscriptions;
            // Synthetic Hemisphere subscription, all receivers have it
            permanentActiveSubcriptions &= ~SubscriptionFeatures.RtkCorrections; //Remove RTK synthetic subscription
            if (permanentActiveSubcriptions > 0)
            {
                permanentSubscriptions.AddRange(permanentActiveSubcriptions.ToFriendlyStringCollection());
            }

            _activationsAndSubscriptionsParameter.DisplayText = string.Join(", ", permanentSubscriptions);
        }

        public override Task Save(IGnssReceiver receiver)
        {
            // Nothing is sent here; the flag makes the next Refresh query the receiver again.
            _forceRefresh = true;
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Holds the text value for a parameter of the DisplayText type, and the name passed in becomes
    /// its DisplayName.
    /// </summary>
    public class DisplayTextConfigurationParameter : ConfigurationParameter
    {
        public DisplayTextConfigurationParameter(string displayName) : base(
            ConfigurationParameterType.DisplayText)
        {
            DisplayName = displayName;
        }

        public string? DisplayText { get; set; }
    }
}
