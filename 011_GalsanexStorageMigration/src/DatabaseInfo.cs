/*
 * Holds database display settings, server options and sign-in data as nullable JSON properties.
 * The tenant is kept as a nested JSON string, which GetTenantId parses to read its id.
 */
using Newtonsoft.Json;
using System;
using Galsanex.Storage.Model;

namespace Galsanex.Storage.Migration
{
    /// <summary>
    /// Information about the databas, serialized into a block on new databases.
    /// </summary>
    public class OldDatabaseInfo
    {

        /// <summary>
        /// Null properties are left out when written, so an unset field adds nothing to the
        /// serialized block.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? Icon { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Color { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ServerUrl { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? OfflineOnly { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? TimestampUtc { get; set; }

        #region Authentication

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string AuthenticationToken { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string AuthenticatedUser { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string AuthenticatedTenant { get; set; }

        public string GetTenantId()
        {
            // AuthenticatedTenant holds JSON text rather than an object, so it is parsed again on
            // every call.
            if (AuthenticatedTenant != null)
            {
                var tenant = JsonConvert.DeserializeObject<OldTenant>(AuthenticatedTenant);
                // A JSON null literal deserializes to a null tenant, and the null-conditional then
                // returns null instead of throwing.
                return tenant?.Id;
            }

            return null;
        }

        #endregion
    }

    public class OldTenant
    {
        public string Name { get; set; }

        /// <summary>
        /// Id is mapped to the lowercase "id" key in the tenant JSON.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }
    }
}
