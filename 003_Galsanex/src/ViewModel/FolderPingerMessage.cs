using CommunityToolkit.Mvvm.Messaging;

namespace Galsanex.ViewModel;

/// <summary>
/// Tells whoever watches the project folders to refresh the status of the projects now rather than
/// at its next round.
/// </summary>
public class FolderPingerMessage
{
    /// <summary>
    /// Handlers run synchronously inside Send; with none registered nothing happens.
    /// </summary>
    public static void RefreshProjectStatuses()
    {
        WeakReferenceMessenger.Default.Send(new FolderPingerMessage());
    }
}
