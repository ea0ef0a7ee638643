/*
 * A menu item usable as a form tab, reporting whether it is showing.
 */
namespace Galsanex.ViewModel
{
    public interface IFormTab : IMenuItem
    {
        bool IsShowing { get; }
    }
}
