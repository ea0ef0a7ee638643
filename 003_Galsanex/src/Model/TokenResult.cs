/*
 * Holds the access token and subscription details of a license response as read-only values set
 * once at construction.
 */
using Newtonsoft.Json;
using System;

namespace Galsanex.Model
{
    public class TokenResult
    {
        /// <summary>
        /// Json.NET builds the object through this constructor, matching JSON properties to
        /// parameter names, since the properties have no setters.
        /// </summary>
        [JsonConstructor]
        public TokenResult(string accessToken, string licenseType, DateTime subscriptionExpiration, string subscriptionId)
        {
            AccessToken = accessToken;
            LicenseType = licenseType;
            SubscriptionExpiration = subscriptionExpiration;
            SubscriptionId = subscriptionId;
        }
        public string AccessToken { get; }

        public string LicenseType { get; }

        public DateTime SubscriptionExpiration { get; }

        public string SubscriptionId { get; }
    }
}
