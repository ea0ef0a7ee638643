/*
 * Offers a single button that calls the receiver's OnOpenWebViewMessage to view available
 * features; Refresh does nothing because the page reads no receiver state.
 */
using GARRINIX.Devices.Configurations;

namespace GARRINIX.Devices.Hemisphere;

public class HemisphereFeatureUpgradeConfiguration : ReceiverConfiguration
{
    public HemisphereFeatureUpgradeConfiguration(HemisphereReceiver hemisphereReceiver)
        : base(14)
    {
        DisplayName = "Upgrade Geode";
        Description = "Click to view available features for the connected Geode";

        // The button calls the handler of the receiver given to the constructor, whichever
        // receiver Refresh is later passed.
        var viewFeaturesButton = new ButtonConfigurationParameter("View Available Features",
                                                                  ButtonConfigurationParameter.New(hemisphereReceiver.OnOpenWebViewMessage,
                                                                                                   "View Available Features"));
        Parameters.Add(viewFeaturesButton);
    }

    public override Task Refresh(IGnssReceiver receiver) => Task.CompletedTask;
}
