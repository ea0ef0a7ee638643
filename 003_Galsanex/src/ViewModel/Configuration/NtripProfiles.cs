using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Galsanex.ViewModel.Configuration
{
    public class NtripProfiles
    {
        public Guid? LastSelectedProfileId { get; set; }
        public bool NtripSuccessfullyConnectedWithLastSelectedProfile { get; set; }
        /// <summary>
        /// Get-only, so Newtonsoft.Json fills this existing list during deserialization instead of
        /// replacing it.
        /// </summary>
        public List<NtripProfile> Profiles { get; } = new List<NtripProfile>();
    }

    public record NtripProfile
    {
        public NtripProfile()
        {
        }

        /// <summary>
        /// New profiles get a fresh Id. A stored Id replaces it when the profile is deserialized.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string ProfileName { get; set; }
        public string CasterAddress { get; set; }
        public string Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool? SendGga { get; set; }
        public string MountPoint { get; set; }
        // Older versions of galsanex will not have this property, and could overwrite this value if the user switches between versions
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public long? Srid { get; set; }
        // Older versions of galsanex will not have this property, and could overwrite this value if the user switches between versions
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string SridName { get; set; }
        // Older versions of galsanex will not have this property, and could overwrite this value if the user switches between versions
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? UseTlsSsl { get; set; }

        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"{CasterAddress} : {Port}");
            if (!string.IsNullOrWhiteSpace(Username))
            {
                sb.AppendLine($"{Username} - {Password}");
            }
            // Only null is skipped, so an empty SridName still adds a blank line.
            if (SridName is not null)
            {
                sb.AppendLine(SridName);
            }
            // A null SendGga counts as false.
            var additionalInfo = SendGga.GetValueOrDefault() ? "Send GGA, " : string.Empty;
            sb.AppendLine($"{additionalInfo}{MountPoint}");
            var profileString = sb.ToString();
            // With no fields set, the text is " : " followed by a blank line, which trims to ":".
            // An empty profile therefore gives an empty string, while any single field, such as a
            // username, keeps the full text.
            if (profileString.Trim() != ":")
            {
                return profileString;
            }
            return string.Empty;
        }
    }
}
