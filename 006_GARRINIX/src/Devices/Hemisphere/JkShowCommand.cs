/*
 * Sends JK,SHOW, optionally with a suffix. It reads the reply into permanent and temporary
 * activation codes, an expiration date, a downgrade code, an option code and a list of further
 * entries. The hex codes become SubscriptionFeatures and DowngradeFeatures flags on each read, and
 * AllActive merges them. That merged view drives the Atlas check, GetFeatureSubscriptions and part
 * of GetMaxUpdateRate, while NotifyUserIfNearExpiration uses the parsed date to pick a warning.
 * All derived properties are computed from the stored strings, so their results change as soon as
 * new fields are parsed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LorroMex.Logging;

namespace GARRINIX.Devices.Hemisphere
{
    public class JkShowCommand : HemisphereAsciiCommand
    {
        /// <summary>
        /// Every parsed field and a comma are appended; the buffer is not cleared anywhere here.
        /// </summary>
        private StringBuilder _replyBuilder = new StringBuilder();

        /// <summary>
        /// Used only so that ResponseString repeats the identifier the command was sent with.
        /// </summary>
        private readonly string _id;

        /// <summary>
        /// Each constructor reads this when it runs, so a change affects only instances created
        /// afterwards.
        /// </summary>
        public static string ID = "JK,SHOW";

        public JkShowCommand(string fixedResponse = null) : base(
            ID, "$" + ID + "\r\n")
        {
            _id = ID;
            Timeout = TimeSpan.FromSeconds(3);

            if (fixedResponse != null)
            {
                FixedResponse = fixedResponse;
            }
        }

        public JkShowCommand(string additionalInfo, string fixedResponse = null) : base(
            ID + additionalInfo, "$" + ID + additionalInfo + "\r\n")
        {
            _id = ID + additionalInfo;
            Timeout = TimeSpan.FromSeconds(3);

            if (fixedResponse != null)
            {
                FixedResponse = fixedResponse;
            }
        }


        public string SubscriptionsExpirationDateCode { get; private set; }

        public string ActivationsAndSubscriptionsCode { get; private set; }

        public string DowngradeCode { get; private set; }
        
        public DowngradeFeatures DowngradeFeatures
        {
	        get
	        {
		        // The code is hexadecimal: "3" gives 3 and "1A" gives 26. A missing or unreadable
		        // code gives 0.
		        int.TryParse(DowngradeCode, NumberStyles.HexNumber, null, out int value);
		        
				return (DowngradeFeatures) value;
	        }
        }

        public string OptCode { get; private set; }

        public string PermanentActivationsCode { get; private set; }
        public SubscriptionFeatures PermanentActivations
        {
	        get
	        {
		        // Parsed as hexadecimal like the downgrade code; a failure yields 0, the empty
		        // flag set.
		        int.TryParse(PermanentActivationsCode, NumberStyles.HexNumber, null, out int value);
		        var features = (SubscriptionFeatures) value;

		        return features;
	        }
        }

        public string TemporarySubscriptionsCode { get; private set; }
        
        public SubscriptionFeatures ExpireableSubscriptions
        {
	        get
	        {
		        int.TryParse(TemporarySubscriptionsCode, NumberStyles.HexNumber, null, out int value);
		        
				return (SubscriptionFeatures) value;
	        }
        }
        
        /// <summary>
        /// Filled from field 5 onward and cleared when field 5 arrives, so each reply replaces the
        /// list.
        /// </summary>
        public List<string> AllActivationsAndSubscriptions { get; } = new List<string>();

        public SubscriptionFeatures AllActive
        {
	        get
	        {
		        // Permanent and expirable flags are merged. Ten hertz is then added unless a
		        // downgrade flag for 1, 5 or 0 Hz is set or twenty hertz is already present.
		        var value = PermanentActivations | ExpireableSubscriptions;

		        if(!DowngradeFeatures.HasFlag(DowngradeFeatures.OneHertz) 
		           && !DowngradeFeatures.HasFlag(DowngradeFeatures.FiveHertz) 
		           && !DowngradeFeatures.HasFlag(DowngradeFeatures.ZeroHertz) 
		           && !value.HasFlag(SubscriptionFeatures.TwentyHertz))
		        {
			        value |= SubscriptionFeatures.TenHertz;
		        }
		        
		        return value;
	        }
        }
        
        public bool IsAtlasSubscriptionActive
        {
	        get
	        {
		        // Atlas Basic counts from either code whatever the date. H10 or H30 count only
		        // from the temporary code, and only while the expiration date is in the future; an
		        // unparsed date reads as DateTime.MinValue and fails that test.
		        return AllActive.HasFlag(SubscriptionFeatures.AtlasBasic)
		               || ((ExpireableSubscriptions.HasFlag(SubscriptionFeatures.AtlasH10)
		                    || ExpireableSubscriptions.HasFlag(SubscriptionFeatures.AtlasH30))
		                   &&
		                   SubscriptionsExpirationDate > DateTime.Now);
	        }
        }

        public override string ResponseString
        {
            // For example, with _id "JK,SHOW" and fields A and B, the result is "$>JK,SHOW,A,B".
            get { return "$>" + _id + "," + (_replyBuilder.Length > 0 ? _replyBuilder.ToString().Remove(_replyBuilder.Length - 1) : string.Empty); }
        }

        public DateTime SubscriptionsExpirationDate
        {
            get
            {
                // Only the exact MM/dd/yyyy form parses, whatever the current culture; anything
                // else yields DateTime.MinValue.
                DateTime.TryParseExact(
                    SubscriptionsExpirationDateCode,
                    "MM/dd/yyyy",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out DateTime returnVal);
                
                return returnVal;
            }
        }

        public SubscriptionFeatures GetFeatureSubscriptions()
        {
	        return AllActive;
        }

        protected override bool OnFieldParsed(string fieldData,
                    int fieldIndex,
                    ILogger logger)
        {
            _replyBuilder.Append(fieldData);
            _replyBuilder.Append(",");
			switch (fieldIndex)
            {
                case 0:
                    PermanentActivationsCode = fieldData;
                    return true;
                case 1:
                    TemporarySubscriptionsCode = fieldData;
                    return true;
                case 2:
                    SubscriptionsExpirationDateCode = fieldData;
                    return true;
                case 3:
                    DowngradeCode = fieldData;
                    return true;
                case 4:
                    OptCode = fieldData;
                    return true;
                default:
                    // Indexes 5 and up form the entry list, and index 5 clears it first. Blank
                    // entries return false and are not added, though they were already appended to
                    // the reply buffer.
                    if (fieldIndex == 5)
                    {
                        AllActivationsAndSubscriptions.Clear();
                    }

                    if (!string.IsNullOrWhiteSpace(fieldData))
                    {
                        AllActivationsAndSubscriptions.Add(fieldData);
                        return true;
                    }
                    return false;
            }
        }

        public ReceiverUpdateRates GetMaxUpdateRate(HemisphereReceiver hemisphereReceiver)
        {
            // An empty or "0" downgrade code sets no cap from the downgrade. The rate then comes
            // from the subscriptions, or is One when no expiration code was parsed.
            if (string.IsNullOrEmpty(DowngradeCode) || DowngradeCode == "0")
            {
                if (string.IsNullOrEmpty(SubscriptionsExpirationDateCode))
                {
                    return ReceiverUpdateRates.One;
                }

                // A DF5r engine counts only permanent activations; other engines use AllActive,
                // which can add ten hertz. The receiver is dereferenced only on this path, so it
                // must be non-null whenever the downgrade code is empty or "0" and an expiration
                // code exists.
                SubscriptionFeatures featureSubscriptions = hemisphereReceiver.InfoCommand.GpsEngine ==
                                                            GpsEngine.DF5r
                    ? PermanentActivations
                    : GetFeatureSubscriptions();

                if (featureSubscriptions.HasFlag(SubscriptionFeatures.TwentyHertz))
                {
                    return ReceiverUpdateRates.Twenty;
                }

                return ReceiverUpdateRates.Ten;
            }

            // Here the downgrade code is read as a decimal rate and stepped down to the nearest
            // supported value: "12" gives Ten, "3" gives Two and "1" gives One. Text that is not a
            // decimal integer, such as "1A", gives One.
            if (int.TryParse(DowngradeCode, out int pulseSecond))
            {
                if (pulseSecond >= 20)
                {
                    return ReceiverUpdateRates.Twenty;
                }

                if (pulseSecond >= 10)
                {
                    return ReceiverUpdateRates.Ten;
                }

                if (pulseSecond >= 5)
                {
                    return ReceiverUpdateRates.Five;
                }

                if (pulseSecond >= 2)
                {
                    return ReceiverUpdateRates.Two;
                }

                return ReceiverUpdateRates.One;
            }

            return ReceiverUpdateRates.One;
        }

        public void NotifyUserIfNearExpiration()
        {
            DateTime expirationDate = SubscriptionsExpirationDate;
            // TimeSpan.Days truncates toward zero, so an expiry twelve hours ago gives 0 days and
            // falls in the 0 to 5 band, not the expired one.
            TimeSpan writtenExpirationDateVerDifference = expirationDate - DateTime.Now;
            int daysLeft = writtenExpirationDateVerDifference.Days;
            string dateString = expirationDate.ToString("d", CultureInfo.CurrentCulture);
            // From -5 to -1 days the user gets an expired notice. Bands of 0 to 5, 6 to 12, 13 to
            // 23 and 24 to 31 days each send a toast. Anything else sends nothing, including an
            // unparsed date, which reads as DateTime.MinValue.
            if (daysLeft < 0 &&
                daysLeft > -6)
            {
                NotificationHelper.SendUser(this, new NotificationArgs($"An previously active subscription expired on {dateString}. Please check the \"Receiver Configuration > Manage Subscriptions\" page for more information.", "Subscription Expired", Severity.Warning, NotificationActionGroup.None));
            }
            else if (daysLeft >= 0 &&
                daysLeft <= 5)
            {
                NotificationHelper.SendToast(this, new NotificationArgs($"An active subscription will expire on {dateString}", $"Atlas Expires in {writtenExpirationDateVerDifference.Days} days", Severity.Warning, NotificationActionGroup.None));
            }
            else if (daysLeft > 5 &&
                daysLeft <= 12)
            {
                NotificationHelper.SendToast(this, new NotificationArgs($"An active subscription will expire on {dateString}", "Atlas Expires Next Week", Severity.Warning, NotificationActionGroup.None));
            }
            else if (daysLeft > 12 &&
                daysLeft <= 23)
            {
                NotificationHelper.SendToast(this, new NotificationArgs($"An active subscription will expire on {dateString}", "Atlas Expires in 2 Weeks", Severity.Warning, NotificationActionGroup.None));
            }
            else if (daysLeft > 23 &&
                daysLeft < 32)
            {
                NotificationHelper.SendToast(this, new NotificationArgs($"An active subscription will expire on {dateString}", "Atlas Expires Next Month", Severity.Warning, NotificationActionGroup.None));
            }
        }
    }
}
