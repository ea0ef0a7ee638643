/*
 * View model for the map rotation options screen. It reads and writes the heading of the map
 * carried by its message, and closes itself by hiding that message.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel.Map;

public class MapRotateOptionsViewModel : ScreenViewModel<MapRotateOptionsMessage>
{
    private AsyncRelayCommand? _closeCommand;

    public int Heading
    {
        // Shows 0 when there is no message or map.
        get => Message?.Map?.Heading ?? 0;
        set
        {
            var map = Message?.Map;
            // The map is written and change is raised only for a different value when a map is
            // present.
            if (map != null && map.Heading != value)
            {
                map.Heading = value;
                OnPropertyChanged(nameof(Heading));
            }
        }
    }

    public AsyncRelayCommand CloseCommand => _closeCommand ??= new AsyncRelayCommand(Close);

    private Task Close() => Message.TryHide<MapRotateOptionsMessage>(null);

    public override Task OnAppeared(MapRotateOptionsMessage message)
    {
        // Raised on each appearance so the binding reads the map's current heading.
        OnPropertyChanged(nameof(Heading));
        return base.OnAppeared(message);
    }

}
