/*
 * A menu option for one configured NTRIP profile, labelled with the profile's name. Equality and
 * hashing both defer to the profile, so options built from equal profiles match.
 */
using GARRINIX.Ntrip; using Galsanex.ViewModel.Configuration; using Galsanex.Configuration; using Galsanex.Model;

namespace Galsanex.ViewModel;

public sealed class NtripProviderOption : RtkProviderOption
{
    /// <summary>
    /// The option of a configured NTRIP caster profile, listed under its profile name.
    /// </summary>
    public NtripProviderOption(NtripProfile profile) : base(profile.ProfileName, AppIcon.Satellite)
    {
        Profile = profile;
    }

    /// <summary>
    /// The static object.Equals treats two null profiles as equal; otherwise it calls the profile's
    /// own Equals.
    /// </summary>
    private bool Equals(NtripProviderOption other)
    {
        return Equals(Profile, other.Profile);
    }

    public override bool Equals(object obj)
    {
        if (obj is null)
            return false;
        if (ReferenceEquals(this, obj))
            return true;

        return obj is NtripProviderOption other && Equals(other);
    }

    public override int GetHashCode()
    {
        return Profile.GetHashCode();
    }

    public NtripProfile Profile { get; }
}
