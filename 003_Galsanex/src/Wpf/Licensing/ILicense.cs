namespace Galsanex.Wpf.Licensing;

/// <summary>
/// A machine licence: the registration number of the machine and the unlock code issued for it.
/// </summary>
public interface ILicense
{
    string? RegistrationNumber { get; }
    string? UnlockCode { get; }
}
