using GARRINIX.Ntrip;
using Microsoft.Extensions.Logging;
using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel.Configuration;

/// <summary>
/// Screen that edits the NTRIP profile carried by its <see cref="EditNtripProfileMessage"/>.
/// </summary>
public class EditNtripProfileScreenViewModel : ScreenViewModel<EditNtripProfileMessage>
{
    public EditNtripProfileScreenViewModel(ILogger logger) : base(logger)
    {
    }

    /// <summary>
    /// The profile being edited; null for a screen built from a route, which carries no profile.
    /// </summary>
    public NtripProfile? NtripProfile => Message?.NtripProfile;

    protected override void OnMessageChanged(EditNtripProfileMessage oldValue, EditNtripProfileMessage newValue)
    {
        base.OnMessageChanged(oldValue, newValue);
        RaisePropertyChanged(nameof(NtripProfile));
    }
}
