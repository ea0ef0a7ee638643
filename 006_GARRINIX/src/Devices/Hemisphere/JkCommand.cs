/*
 * Sends a JK query, optionally with a suffix, with a three-second timeout, and stores the first
 * three reply fields as raw codes. Each field is also echoed into a buffer, from which
 * ResponseString rebuilds the reply text. SubscriptionsExpirationDate and GetFeatureSubscriptions
 * interpret the codes each time they are read.
 */
using System;
using System.Text;
using LorroMex.Logging;

namespace GARRINIX.Devices.Hemisphere
{
    public class JkCommand : HemisphereAsciiCommand
    {
        public const string ID = "JK";
        /// <summary>
        /// Collects every parsed field followed by a comma. Nothing here clears it, so parsing
        /// twice on one instance appends the second reply after the first.
        /// </summary>
        private StringBuilder _replyBuilder = new StringBuilder();

        public JkCommand(string fixedResponse = null) : base(
            ID, "$" + ID + "\r\n")
        {
            Timeout = TimeSpan.FromSeconds(3);

            if (fixedResponse != null)
            {
                FixedResponse = fixedResponse;
            }
        }

        public JkCommand(string additionalInfo, string fixedResponse = null) : base(
            ID + additionalInfo, "$" + ID + additionalInfo + "\r\n")
        {
            Timeout = TimeSpan.FromSeconds(3);

            if (fixedResponse != null)
            {
                FixedResponse = fixedResponse;
            }
        }


        public string SubscriptionsExpirationDateCode { get; private set; }

        public string ActivationsAndSubscriptionsCode { get; private set; }

        public string DowngradeCode { get; private set; }

        public override string ResponseString
        {
            // The trailing comma is dropped: fields A and B give "$>JK,A,B", and with no fields
            // the result is "$>JK,".
            get { return "$>JK," + (_replyBuilder.Length > 0 ? _replyBuilder.ToString().Remove(_replyBuilder.Length - 1) : string.Empty); }
        }

        public DateTime SubscriptionsExpirationDate
        {
            get
            {
                // Parsing uses the current culture; on failure the result is DateTime.MinValue.
                DateTime.TryParse(SubscriptionsExpirationDateCode, out DateTime returnVal);
                return returnVal;
            }
        }

        public SubscriptionFeatures GetFeatureSubscriptions()
        {
            // A missing code, or one shorter than 8 characters, yields None.
            if(SubscriptionsExpirationDateCode == null || SubscriptionsExpirationDateCode.Length < 8)
            {
                return SubscriptionFeatures.None;
            }

            // The last two characters are read as a decimal number and cast to the flags enum: a
            // code ending in "07" gives flag value 7, and non-digits give None.
            string enabledFeaturesCode = SubscriptionsExpirationDateCode.Substring(SubscriptionsExpirationDateCode.Length - 2, 2);

            if(int.TryParse(enabledFeaturesCode, out int enabledFeaturesValue))
            {
                return (SubscriptionFeatures)enabledFeaturesValue;
            }

            return SubscriptionFeatures.None;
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
                    SubscriptionsExpirationDateCode = fieldData;
                    return true;
                case 1:
                    ActivationsAndSubscriptionsCode = fieldData;
                    return true;
                case 2:
                    DowngradeCode = fieldData;
                    return true;
                default:
                    // Fields past index 2 return false, but they have already been appended to the
                    // buffer.
                    return false;
            }
        }
    }
}
