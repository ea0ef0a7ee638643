/*
 * Defines a receiver configuration page holding two parameters: a pick list for choosing a profile
 * and a display-text entry. They are added to Parameters in that order. The page reads nothing
 * from the receiver, so its values come only from code that fills the pick list and text.
 */
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Hemisphere;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galsanex.ViewModel.Configuration.Parameters;
using GARRINIX.Ntrip; using Galsanex.ViewModel.Configuration; using Galsanex.Configuration;

namespace Galsanex.ViewModel.Configuration
{
    using PickListItem = GARRINIX.Devices.Configurations.PickListItem;
    public class NtripProfileConfiguration : ReceiverConfiguration
    {
        public const int NtripProfileConfigurationKey = int.MinValue;
        public NtripProfileConfiguration() : base(NtripProfileConfigurationKey)
        {
            // The pick list starts with no selection and an empty item list, so it offers nothing
            // until items are added.
            NtripProfilePickList = new PickListConfigurationParameter(selectedItem: null, selectableItems: new List<PickListItem>())
            {
                DisplayName = "Ntrip Profile",
                Description = "Select, add, or edit"
            };

            NtripConfigurationDisplayText = new DisplayTextConfigurationParameter(displayName: null);

            Parameters.Add(NtripProfilePickList);
            Parameters.Add(NtripConfigurationDisplayText);
        }

        public PickListConfigurationParameter NtripProfilePickList { get; }
        public DisplayTextConfigurationParameter NtripConfigurationDisplayText { get; }

        public override Task Refresh(IGnssReceiver receiver)
        {
            return Task.CompletedTask;
        }
    }
}
