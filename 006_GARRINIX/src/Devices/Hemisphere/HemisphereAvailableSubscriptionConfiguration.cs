/*
 * Builds a page of checkbox parameters, one per activation or subscription, each preceded by a
 * description text, with a final button that turns the checked choices into a request email.
 * Refresh asks the receiver for its active configuration and disables the page when none is
 * returned. Otherwise it reads the active subscriptions and shows or hides three of the feature
 * pairs according to whether each is still offered. The button's action reads the checked boxes
 * and the subscriptions stored by the last Refresh, builds the email subject and body, and hands
 * them to the receiver. Save only sets the flag that makes the next Refresh re-read subscription
 * information.
 */
using System.Linq;

using GARRINIX.Devices.Configurations;

namespace GARRINIX.Devices.Hemisphere;

internal class HemisphereAvailableSubscriptionConfiguration : ReceiverConfiguration
{
    /// <summary>
    /// Flag mask of features that are offered only while they are not already active; Refresh
    /// clears from it every feature the receiver reports as active.
    /// </summary>
    private const SubscriptionFeatures AllActivatableFeatures = (SubscriptionFeatures)14433;
    /// <summary>
    /// Flag mask OR-ed back in after the active features are removed, so its features stay offered
    /// even when they are active.
    /// </summary>
    private const SubscriptionFeatures AlwaysOfferedFeatures  = (SubscriptionFeatures)6144;

    /// <summary>
    /// The three description/checkbox pairs kept in fields are the only parameters Refresh shows or
    /// hides; the others are added from locals and stay visible.
    /// </summary>
    private DisplayTextConfigurationParameter      _twentyHertzDisplayText;
    private CheckboxConfigurationParameter         _twentyHertzButton;
    private DisplayTextConfigurationParameter      _multiFrequencyDisplayText;
    private CheckboxConfigurationParameter         _multiFrequencyButton;
    private DisplayTextConfigurationParameter      _multiConstellationDisplayText;
    private CheckboxConfigurationParameter         _multiConstellationButton;
    private ButtonConfigurationParameter           _requestUpgradeButton;
    /// <summary>
    /// Starts true so the first Refresh reads subscription information from the receiver; Save sets
    /// it true again.
    /// </summary>
    private bool                                   _forceRefresh                 = true;
    /// <summary>
    /// Union of expirable subscriptions and permanent activations read by the last Refresh; until
    /// Refresh has run it holds the enum's default value, and that value is what the email reports
    /// as current activations.
    /// </summary>
    private SubscriptionFeatures _currentlyActiveSubscriptions;

    public HemisphereAvailableSubscriptionConfiguration()
        : base(14)
    {
        DisplayName = "Available Activations and Subscriptions";
        Description = "Generate an email to request information on the selected activations/subscriptions for this receiver.";

        // Each feature is added as a description text followed by its checkbox, and the order of
        // these Parameters.Add calls is the order of the page and of the names listed in the
        // email.
        var atlasH10DisplayText = new DisplayTextConfigurationParameter(SubscriptionFeatures.AtlasH10.ToFriendlyString())
                                  {
                                      DisplayText = "Description of Atlas H10 features"
                                  };

        var atlasH10Name = SubscriptionFeatures.AtlasH10.ToFriendlyString();

        // These four checkboxes are never hidden by Refresh.
        var atlasH10Button    = new CheckboxConfigurationParameter(atlasH10Name + " Activation", false, "ON", "OFF", false);
        var atlasH10SbButton  = new CheckboxConfigurationParameter(atlasH10Name + " SB Activation", false, "ON", "OFF", false);
        var atlasH10LbButton  = new CheckboxConfigurationParameter(atlasH10Name + " LB Activation", false, "ON", "OFF", false);
        var atlasH10SuperHButton = new CheckboxConfigurationParameter(atlasH10Name + " Super H Activation", false, "ON", "OFF", false);
        Parameters.Add(atlasH10DisplayText);
        Parameters.Add(atlasH10Button);
        Parameters.Add(atlasH10SbButton);
        Parameters.Add(atlasH10LbButton);
        Parameters.Add(atlasH10SuperHButton);

        var atlasH30Name = SubscriptionFeatures.AtlasH30.ToFriendlyString();

        var atlasH30DisplayText = new DisplayTextConfigurationParameter(atlasH30Name)
                                  {
                                      DisplayText = "Description of Atlas H30 features"
                                  };

        var atlasH30FullYearButton = new CheckboxConfigurationParameter(atlasH30Name + " Full Year Subscription", false, "ON", "OFF", false);

        Parameters.Add(atlasH30DisplayText);
        Parameters.Add(atlasH30FullYearButton);

        var atlasBasicName          = SubscriptionFeatures.AtlasBasic.ToFriendlyString();

        var atlasBasicDisplayText = new DisplayTextConfigurationParameter(atlasBasicName)
                                    {
                                        DisplayText = "Description of " + atlasBasicName + " features"
                                    };

        var atlasBasicButton = new CheckboxConfigurationParameter(atlasBasicName + " Activation", false, "ON", "OFF", false);

        Parameters.Add(atlasBasicDisplayText);
        Parameters.Add(atlasBasicButton);

        var twentyHertzName         = SubscriptionFeatures.TwentyHertz.ToFriendlyString();

        _twentyHertzDisplayText = new DisplayTextConfigurationParameter(twentyHertzName)
                                  {
                                      DisplayText = "Description of " + twentyHertzName + " features"
                                  };

        _twentyHertzButton = new CheckboxConfigurationParameter(twentyHertzName + " Activation", false, "ON", "OFF", false);

        Parameters.Add(_twentyHertzDisplayText);
        Parameters.Add(_twentyHertzButton);

        var multiFrequencyName = SubscriptionFeatures.MultiFrequency.ToFriendlyString();

        _multiFrequencyDisplayText = new DisplayTextConfigurationParameter(multiFrequencyName)
                                     {
                                         DisplayText = $"Description of {multiFrequencyName} features"
                                     };

        _multiFrequencyButton = new CheckboxConfigurationParameter(multiFrequencyName + " Activation", false, "ON", "OFF", false);

        Parameters.Add(_multiFrequencyDisplayText);
        Parameters.Add(_multiFrequencyButton);

        var multiConstellationName = SubscriptionFeatures.MultiConstellation.ToFriendlyString();

        _multiConstellationDisplayText = new DisplayTextConfigurationParameter(multiConstellationName)
                                         {
                                             DisplayText = "Description of " + multiConstellationName + " features"
                                         };

        _multiConstellationButton = new CheckboxConfigurationParameter(multiConstellationName + " Activation", false, "ON", "OFF", false);

        Parameters.Add(_multiConstellationDisplayText);
        Parameters.Add(_multiConstellationButton);
        
        // The button is added after all checkboxes; its action is
        // BeginSubscriptionActivationAction, which takes the IGnssReceiver it is run for.
        _requestUpgradeButton = new ButtonConfigurationParameter("Generate Activation Request",
                                                                 ButtonConfigurationParameter.New(BeginSubscriptionActivationAction, "Generate Activation Request"));
        Parameters.Add(_requestUpgradeButton);
    }

    private Task BeginSubscriptionActivationAction(IGnssReceiver arg)
    {
        // Collects the display names of every checked checkbox in Parameters, in the order they
        // were added; the query is deferred and runs only when string.Join enumerates it.
        var items = Parameters.Where(x => (x is CheckboxConfigurationParameter { IsChecked: true })).Select(x => x.DisplayName);
        // For a receiver that is not a HemisphereReceiver, nothing is built or raised and the
        // method just completes.
        if (arg is HemisphereReceiver r)
        {
            // Lists the checked names comma-separated, e.g. two checked boxes give "A Activation,
            // B Activation", then adds the serial number and the friendly string of the
            // subscriptions stored by the last Refresh, with CRLF line breaks.
            var emailBody = "Please send more information about activating the following on my Geode:\r\n" + "\r\n" + string.Join(", ", items)
                + "\r\n\r\nAdditional Info:\r\nReceiver Serial Number: " + r.ReceiverInfo.SerialNumber
                + "\r\nCurrent Activations/Subscriptions: " +
                _currentlyActiveSubscriptions.ToFriendlyString()
                + "\r\n\r\nThank you!\r\n";

            // The subject also carries the serial number; the receiver gets the subject and body
            // through RaiseGenerateActivationRequestClicked.
            var requestArgs = new GenerateActivationRequestArgs("Activation Request: Geode Receiver #: " + r.ReceiverInfo.SerialNumber, emailBody);
            r.RaiseGenerateActivationRequestClicked(requestArgs);
        }

        return Task.CompletedTask;
    }

    public override async Task Refresh(IGnssReceiver receiver)
    {
        // Direct cast: passing any other IGnssReceiver throws InvalidCastException instead of
        // skipping the refresh.
        var hemisphereReceiver = (HemisphereReceiver)receiver;

        var jkShow    = await hemisphereReceiver.GetValidActiveConfiguration(true).ConfigureAwait(false);
        // Without a valid active configuration the page is disabled and nothing else is touched,
        // so the visibility flags and stored subscriptions from an earlier Refresh remain.
        if (jkShow is null)
        {
            IsEnabled = false;
            return;
        }

        IsEnabled = true;

        // Subscription info is re-read from the receiver only while _forceRefresh is set;
        // otherwise ActiveSubscription is used as it stands.
        if (_forceRefresh) await hemisphereReceiver.RetrieveJkShowSubscriptionInfo().ConfigureAwait(false);
        _currentlyActiveSubscriptions = hemisphereReceiver.ActiveSubscription.ExpireableSubscriptions | hemisphereReceiver.ActiveSubscription.PermanentActivations;

        // Removes active features from the activatable mask, then adds the always-offered mask
        // back; e.g. with 1011 activatable, 0010 active and 0100 always offered, 1011 & 1101 =
        // 1001, and OR 0100 gives 1101.
        var availableActivations = ((AllActivatableFeatures & ~_currentlyActiveSubscriptions) | AlwaysOfferedFeatures);

        // Each description and its checkbox share one visibility flag, so a pair is always shown
        // or hidden together.
        var twentyHertzIsAvailable =availableActivations.HasFlag(SubscriptionFeatures.TwentyHertz);

        _twentyHertzDisplayText.IsVisible = twentyHertzIsAvailable;
        _twentyHertzButton.IsVisible      = twentyHertzIsAvailable;

        var multiFrequencyIsAvailable = availableActivations.HasFlag(SubscriptionFeatures.MultiFrequency);

        _multiFrequencyDisplayText.IsVisible = multiFrequencyIsAvailable;
        _multiFrequencyButton.IsVisible      = multiFrequencyIsAvailable;

        var multiConstellationIsAvailable = availableActivations.HasFlag(SubscriptionFeatures.MultiConstellation);

        _multiConstellationDisplayText.IsVisible = multiConstellationIsAvailable;
        _multiConstellationButton.IsVisible      = multiConstellationIsAvailable;
    }

    public override Task Save(IGnssReceiver receiver)
    {
        // Nothing is written to the receiver; Save only makes the next Refresh re-read
        // subscription info.
        _forceRefresh = true;
        return Task.CompletedTask;
    }
}
