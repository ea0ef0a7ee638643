/*
 * Adapts one ButtonPart for binding: the icon comes from its Purpose, visibility from whether it
 * has an async callback, and a lazily created command wraps its ButtonAsyncCommand. IsEnabled
 * starts true and is a notifying flag that is independent of the part.
 */
using GARRINIX.Devices.Configurations;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using CommunityToolkit.Mvvm.Input;

namespace Galsanex.ViewModel.Configuration.Parameters;

public class ButtonPartViewModel : ViewModelBase
{
    private ButtonPart _buttonPart;
    private bool _isEnabled;
    private AsyncRelayCommand? _command;

    public ButtonPartViewModel(ButtonPart buttonPart)
    {
        _buttonPart = buttonPart;
        _isEnabled = true;
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetProperty(ref _isEnabled, value);
    }

    public AppIcon Icon => _buttonPart.Purpose.ToAppIcon();
    
    public bool IsVisible =>
        _buttonPart.AsyncCommandCallback != null;

    /// <summary>
    /// Built once on first read, so the command keeps the delegate the part returned at that
    /// moment.
    /// </summary>
    public AsyncRelayCommand Command => _command ??= new AsyncRelayCommand(_buttonPart.ButtonAsyncCommand);
}
