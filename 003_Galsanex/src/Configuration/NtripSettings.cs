/*
 * Holds the stored NTRIP profiles, the id of the last selected profile, and whether that profile
 * last connected successfully.
 */
using GARRINIX.Ntrip; using Galsanex.ViewModel.Configuration; using Galsanex.Configuration;

namespace Galsanex.Configuration
{
    public class NtripSettings
    {
        public Guid? LastSelectedProfileId { get; set; }
        public List<NtripProfile> Profiles { get; } = new List<NtripProfile> ();
        public bool NtripSuccessfullyConnectedWithLastSelectedProfile { get; set; }
    }
}
