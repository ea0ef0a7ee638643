/*
 * A menu item for network RTK settings that opens the NTRIP profile management screen instead of
 * pushing a nested page.
 */
using Mvvm.Core;
using Galsanex.Properties;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel.Configuration
{
    public class NtripConfigurationsPageItem : NestedConfigurationPageItem
    {
        public NtripConfigurationsPageItem(IConfigurationsPageNavigator configurationsNavigator) : base(configurationsNavigator)
        {
        }


        public override string Description => StringResources.Config_ManageNtripProfiles;
        public override string DisplayName => StringResources.Config_NetworkRtkSettings;


        protected override async Task<ConfigurationViewModel?> LoadNestedConfigurations()
        {
            Logger.LogDebug("Showing manage ntrip profiles screen");

            // The cast throws InvalidCastException if the navigator's message is not a
            // LocationSourceSettingsMessage.
            var currentScreen = (LocationSourceSettingsMessage)ConfigurationsNavigator.Message;

            async Task RestoreScreenAfterHideAny(ManageNtripProfilesScreenMessage hiddenMessage)
            {
                Logger.LogDebug("Reshowing configurations after hiding manage profiles");
                await currentScreen.Show();
                currentScreen.IsTemporarilyHidden = false;
            }

            var message = new ManageNtripProfilesScreenMessage();
            // Only a tertiary screen is hidden first. It is flagged as temporarily hidden and is
            // restored by the AfterHidden callback once the management screen is hidden.
            if (currentScreen.Type == Mvvm.Core.ScreenRequestType.Tertiary)
            {
                currentScreen.IsTemporarilyHidden = true;
                await currentScreen.TryHide(null);
                message.AfterHidden(RestoreScreenAfterHideAny);
            }
            await message.Show();

            // Returning null means the base class pushes no page and caches nothing, so each show
            // opens a new management screen.
            return null;
        }
    }
}
