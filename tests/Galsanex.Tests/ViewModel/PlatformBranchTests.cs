/*
 * Creates an NTRIP profile menu item for a given ApplicationPlatform and checks which of two file
 * actions its context menu offers. Wpf must give the share entry and Android the export entry, and
 * never both.
 */
using System.Collections.Generic;
using System.Linq;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Mvvm.Core;
using Xunit;
using static Galsanex.Tests.Core.UserAccessServiceTests;

namespace Galsanex.Tests.ViewModel
{
    /// <summary>
    /// The platform value each program reports selects its own branch of a site that tests for the
    /// desktop under another name (Windows).
    /// </summary>
    public class PlatformBranchTests
    {
        [Theory]
        [InlineData(ApplicationPlatform.Wpf, "ManageNtrip_ShareButton")]
        [InlineData(ApplicationPlatform.Android, "Export")]
        public void An_ntrip_profile_s_file_action_is_the_one_of_the_program_it_runs_on(ApplicationPlatform platform, string action)
        {
            // Platform is the only value given to the application, so it alone selects the branch.
            var app = Fake<global::System.IApplication>.Create(new Dictionary<string, object> { ["Platform"] = platform });
            var profile = new ManageNtripProfileMenuItemViewModel(new NtripProfile { ProfileName = "Base" }, Fake<IAppSettings>.Create(), app, NullLogger.Instance);

            // Keeps only the two file-action texts and ignores every other menu entry.
            var fileActions = profile.ContextMenu.Select(m => m.Text)
                .Where(t => t == StringResources.ManageNtrip_ShareButton || t == StringResources.Export);
            // The resource name from InlineData is resolved through the resource manager. Exactly
            // one entry, with that text, must remain.
            Assert.Equal([StringResources.ResourceManager.GetString(action)], fileActions);
        }
    }
}
