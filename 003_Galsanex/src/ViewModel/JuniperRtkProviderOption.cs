/*
 * A fixed menu option for the Juniper RTK provider, with its own icon and a color in place of the
 * base default; all instances compare equal and hash by type.
 */
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;

namespace Galsanex.ViewModel;

public sealed class JuniperRtkProviderOption : RtkProviderOption
{
    public JuniperRtkProviderOption() : 
        base(Properties.StringResources.Rtk_JuniperRtk, AppIcon.JuniperRtk, "#CC6600") { }

    public override bool Equals(object obj)
    {
        return obj is not null &&
               (ReferenceEquals(this, obj) || obj is JuniperRtkProviderOption);
    }

    public override int GetHashCode()
    {
        return GetType().GetHashCode();
    }
}
