/*
 * A menu option that reads as "add an NTRIP profile" while no profiles are stored and as "manage
 * NTRIP profiles" once at least one exists. The constructor subscribes to changes of the
 * NtripProfiles setting and binds that subscription's lifetime to this object through DisposeWith.
 * It then applies the current setting once, so the label and icon match the settings before any
 * change arrives.
 */
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Model;
using Galsanex.ViewModel.Configuration;

namespace Galsanex.ViewModel;

public sealed class AddOrManageRtkProviderOption : RtkProviderOption
{
    private const AppIcon AddIcon = AppIcon.SmallPlus;

    public AddOrManageRtkProviderOption(IAppSettings appSettings) : 
        base(Properties.StringResources.RtkProvider_AddNtripProfile, AddIcon) 
    {
        appSettings.OnSettingChanged(s => s.NtripProfiles, OnNtripSettingsChanged)
                   .DisposeWith(this);
        Invalidate(appSettings.NtripProfiles);
    }

    /// <summary>
    /// True only while Invalidate has taken its fallback path, because that is the only path that
    /// sets AddIcon.
    /// </summary>
    public bool IsAddButton => Icon == AddIcon;

    private void OnNtripSettingsChanged(string value)
    {
        Invalidate(value);
    }
    public void Invalidate(string serializedNtripProfiles)
    {
        if (!string.IsNullOrWhiteSpace(serializedNtripProfiles))
        {
            var settings = NtripSettingsExtensions.DeserializeNtripSettings(serializedNtripProfiles);

            // A null Profiles list and an empty one both fall through to the add state, the same
            // as a blank setting string.
            if (settings.Profiles?.Count > 0)
            {
                Text = Properties.StringResources.RtkProvider_ManageNtripProfiles;
                Icon = AppIcon.Edit;
                return;
            }
        }

        Text = Properties.StringResources.RtkProvider_AddNtripProfile;
        Icon = AddIcon;
    }

    /// <summary>
    /// Every instance equals every other instance, so GetHashCode hashes the type to keep equal
    /// objects on the same hash.
    /// </summary>
    public override bool Equals(object obj)
    {
        return obj is not null &&
               (ReferenceEquals(this, obj) || obj is AddOrManageRtkProviderOption);
    }

    public override int GetHashCode()
    {
        return GetType().GetHashCode();
    }
}
