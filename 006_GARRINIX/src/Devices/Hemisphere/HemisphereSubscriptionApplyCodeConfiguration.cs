using System;
using System.Linq;
using System.Threading.Tasks;
using GARRINIX.Devices.Configurations;

namespace GARRINIX.Devices.Hemisphere
{
    /// <summary>
    /// Settings screen with id 15 that sends one or more unlock codes and then refreshes the
    /// subscription screen (id 13).
    /// </summary>
    internal class HemisphereSubscriptionApplyCodeConfiguration : ReceiverConfiguration
    {
        private readonly StringConfigurationParameter _upgradeSubscriptionKeyParameter;
        public HemisphereSubscriptionApplyCodeConfiguration() : base(15)
        {
            DisplayName = "Apply Unlock Code";
            Description = "Apply activation or subscription codes to unlock features for this receiver.";
            _upgradeSubscriptionKeyParameter = new StringConfigurationParameter("Code to Apply", UpgradeSubscriptionKeyValidator, true)
            {
                Description = "Enter an activation code and save to unlock available subscriptions."
            };
            Parameters.Add(_upgradeSubscriptionKeyParameter);
        }

        public override Task Refresh(IGnssReceiver receiver)
        {
            // The code field is cleared on every refresh so a code already sent is not shown or
            // sent again.
            _upgradeSubscriptionKeyParameter.Value = "";
            return Task.CompletedTask;
        }

        public override async Task Save(IGnssReceiver receiver)
        {
            // Codes are separated by ':'; the validator allows at most two.
            var keys = _upgradeSubscriptionKeyParameter.Value.Trim().Split(':');    // At one time we could only handle one code, but this makes it forward compatible
            var hemisphere = (HemisphereReceiver) receiver;
            // Captured before sending so the D1 activation event fires only when Atlas was not
            // active beforehand.
            var atlasActiveBeforeUpgrade = hemisphere.ActiveSubscription.IsAtlasSubscriptionActive;

            foreach (var key in keys)
            {
                // Each code is sent separately; a failed code is swallowed so later codes are
                // still tried.
                var cmd = HemisphereCommands.JkCommand($",{key}", "$> Subscription Accepted\r\n");
                await hemisphere.SendCommandWithSilentFailure(cmd).ConfigureAwait(false);
            }
            
            // Set before the subscription screen is saved and refreshed, so it reads fresh data
            // instead of cached values.
            hemisphere.ForceActiveSubscriptionRefresh = true;
            
            // NOTE: Subscriptions or activations and the sub % could be affected if the sub was repaired. Force refresh and check.
            await UpdateSubscriptionRelatedConfiguration(hemisphere, 13).ConfigureAwait(false);
            receiver.GetConfiguration(15).RaiseTriggerRefresh();
            if (!atlasActiveBeforeUpgrade)
            {
                hemisphere.SendJascD1CommandActivationEvent();
            }
        }
        
        private async Task UpdateSubscriptionRelatedConfiguration(HemisphereReceiver hemisphereReceiver, int configurationId)
        {
            var configuration = hemisphereReceiver.GetConfiguration(configurationId);
            await configuration.Save(hemisphereReceiver).ConfigureAwait(false);
            configuration.RaiseTriggerRefresh();
        }

        /// <summary>
        /// Validate that the candidate code is acceptable
        /// </summary>
        /// <param name="arg">Code or codes to validate, separated by <c>:</c></param>
        /// <returns><c>true</c> if the code or codes are in a valid form; <c>false</c> otherwise</returns>
        private bool UpgradeSubscriptionKeyValidator(string arg)
        {
            var keys = arg?.Trim().Split(':');
            // An empty or blank entry is valid and means nothing to apply. Otherwise there must be
            // one or two codes of exactly 56 characters each.
            return string.IsNullOrWhiteSpace(arg) || (keys is {Length: <=2} && keys.All(x => x.Length == 56));
        }
    }
}
