using System;
using System.Threading.Tasks;

namespace LorroMex.Logging
{
    /// <summary>
    /// The navigation host of an application: it knows the current location and handles the
    /// platform back button.
    /// </summary>
    public interface IShell
    {
        Uri CurrentLocation { get; }

        Task<bool> HandleBackButton();
    }
}
