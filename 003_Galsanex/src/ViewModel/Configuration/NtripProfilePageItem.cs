/*
 * Represents the NTRIP profile entry on a nested configuration page and carries the receiver and a
 * pop callback through to the profile view model it opens. Loading the nested page refreshes the
 * recent SRID list before handing that view model back.
 */
using GARRINIX.Devices;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace Galsanex.ViewModel.Configuration
{
    public class NtripProfilePageItem : NestedConfigurationPageItem
    {
        private NtripProfileViewModel _ntripProfileViewModel;
        public NtripProfilePageItem(IConfigurationsPageNavigator configurationsNavigator, IGnssReceiver receiver, Func<Task> popConfigurationCallback) : base(configurationsNavigator)
        {
            Receiver = receiver;
            PopConfigurationCallback = popConfigurationCallback;
        }

        public IGnssReceiver Receiver { get; }
        /// <summary>
        /// Created on first access and returned as the same instance afterwards, so the profile
        /// configurations, including the receiver's NTRIP configuration lookup, are built once per
        /// page item.
        /// </summary>
        public NtripProfileViewModel NtripProfileViewModel => _ntripProfileViewModel ?? (_ntripProfileViewModel = new NtripProfileViewModel(new NtripProfileConfigurations(ConfigurationsNavigator, Receiver), PopConfigurationCallback));
        public Func<Task> PopConfigurationCallback { get; }

        public override string Description => "Save NTRIP credentials under a profile name";

        public override string DisplayName => "Ntrip Profile";

        protected override async Task<ConfigurationViewModel> LoadNestedConfigurations()
        {
            await NtripProfileViewModel.RefreshRecentSridList();
            return NtripProfileViewModel;
        }
    }
}
