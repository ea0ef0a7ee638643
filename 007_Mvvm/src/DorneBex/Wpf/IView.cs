namespace DorneBex.Wpf
{
    /// <summary>
    /// A view bound to a view model of type T.
    /// </summary>
    public interface IView<out T> : global::Mvvm.Core.IView
    {
        new T ViewModel { get; }
    }
}
