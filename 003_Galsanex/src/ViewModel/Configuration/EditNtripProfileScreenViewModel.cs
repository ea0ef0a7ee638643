using GARRINIX.Ntrip;
using Microsoft.Extensions.Logging;
using Mvvm.Core.ViewModel;
using Galsanex.Data;
using LorroMex.IO;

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

    /// <summary>
    /// The mount points the caster lists in its source table. The table is read over plain TCP, as
    /// NtripController reads it whatever the stream uses, so <paramref name="useTls"/> changes nothing here.
    /// </summary>
    public static async Task<IReadOnlyList<string>> FetchMountPoints(string casterAddress, int port, ISocketProvider socketProvider, bool useTls,
        ILoggerFactory loggerFactory, CancellationToken cancellationToken)
    {
        var logger = new MicrosoftLoggerAdapter(loggerFactory.CreateLogger<EditNtripProfileScreenViewModel>());
        var sourceTable = await NtripSourceTable.Fetch(socketProvider.GetHostAddress(casterAddress), port, socketProvider, logger)
            .WaitAsync(cancellationToken).ConfigureAwait(false);
        return sourceTable?.Streams?.Select(s => s.MountPoint).ToList() ?? new List<string>();
    }
}
