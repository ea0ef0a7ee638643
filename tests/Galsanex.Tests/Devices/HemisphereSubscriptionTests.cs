using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Hemisphere;
using GARRINIX.Positioning;
using Xunit;

namespace Galsanex.Tests.Devices;

public class HemisphereSubscriptionTests
{
    [Fact]
    public async Task An_expired_subscription_stays_expired_until_a_code_renews_it()
    {
        var logger = new TestLogger();
        var device = new GnssReceiverStandIn(StandInKind.Hemisphere)
        {
            SubscriptionFeatures = "800", // Atlas H10
            SubscriptionExpiry = "01/15/2020",
            RenewalCode = new string('7', 56),
            RenewedExpiry = DateTime.Now.AddYears(1).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)
        };
        await using var receiver = new HemisphereReceiver(logger, null);
        Assert.Equal(DetectionResult.Success, await receiver.Detect(new SerialPortGnssDataProvider(device, false)));

        var subscription = receiver.GetConfiguration(HemisphereConfigurations.Subscription);
        // Parameter 1 of the subscription page is the display text that reports the expiry.
        var expiration = (DisplayTextConfigurationParameter)subscription.Parameters[1];
        await subscription.Refresh(receiver);
        Assert.Contains("expired on", expiration.DisplayText);
        Assert.False(receiver.ActiveSubscription.IsAtlasSubscriptionActive);

        var applyCode = receiver.GetConfiguration(HemisphereConfigurations.SubscriptionApplyCode);
        ((StringConfigurationParameter)applyCode.Parameters[0]).Value = device.RenewalCode;
        // Saving sends "$JK," followed by the code, which is checked below.
        await applyCode.Save(receiver);
        // Saving a code also switches the Atlas output in the background (JASC,D1): let it finish first.
        for (var i = 0; i < 100 && !device.Commands.ToArray().Any(c => c.StartsWith("$JASC,D1")); i++)
        {
            // Up to 100 waits of 100 ms, about 10 seconds, for the background JASC,D1 command; the
            // loop ends early once it is seen.
            await Task.Delay(100);
        }
        // Further time for that background switch to finish before the page is read again.
        await Task.Delay(300);
        // A second Refresh reads the renewed expiry, so the text turns to "will expire" and the
        // Atlas subscription reads as active.
        await subscription.Refresh(receiver);

        Assert.Contains($"$JK,{device.RenewalCode}", device.Commands);
        Assert.Contains("will expire", expiration.DisplayText);
        Assert.True(receiver.ActiveSubscription.IsAtlasSubscriptionActive);

    }

    [Fact]
    public async Task An_activation_request_names_the_Atlas_H10_activation_the_user_checked()
    {
        var device = new GnssReceiverStandIn(StandInKind.Hemisphere);
        await using var receiver = new HemisphereReceiver(new TestLogger(), null);
        Assert.Equal(DetectionResult.Success, await receiver.Detect(new SerialPortGnssDataProvider(device, false)));
        // The page is built as the library builds it; the receiver does not offer it yet.
        var page = (ReceiverConfiguration)Activator.CreateInstance(typeof(HemisphereReceiver).Assembly
            .GetType("GARRINIX.Devices.Hemisphere.HemisphereAvailableSubscriptionConfiguration")!)!;
        // The body stays null unless the button raises GenerateActivationRequestClicked.
        string body = null;
        receiver.GenerateActivationRequestClicked += (_, e) => body = e.EmailBody;

        page.Parameters.OfType<CheckboxConfigurationParameter>().First().IsChecked = true;
        // The page has exactly one button; running its first action with the receiver raises the
        // event.
        await page.Parameters.OfType<ButtonConfigurationParameter>().Single().Actions[0].Action(receiver);

        // The request lists the checked activation after a blank line, with CRLF line breaks.
        Assert.Contains("on my Geode:\r\n\r\nAtlas H10 Activation\r\n", body);
    }
}
