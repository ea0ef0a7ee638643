using System.Reactive.Linq;

namespace System
{
    /// <summary>
    /// A static class with no members; it adds no extension methods.
    /// </summary>
    public static class ObservableExtensions
    {
    }
}
