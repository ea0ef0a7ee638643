namespace Galsanex.ViewModel;

/// <summary>
/// Raises the change notifications of one property of a view model when asked to, for callers
/// that changed what the property shows from outside the view model.
/// </summary>
public sealed class PropertyChangeNotifier(Action<string> raiseChanged, Action<string> raiseChanging, string propertyName)
{
    public void InvokePropertyChanged() => raiseChanged(propertyName);

    public void InvokePropertyChanging() => raiseChanging(propertyName);
}
