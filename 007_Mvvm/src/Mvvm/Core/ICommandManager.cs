/*
 * Declares one parameterless method, InvalidateRequerySuggested, that returns nothing.
 */
namespace Mvvm.Core
{
    public interface ICommandManager
    {
        void InvalidateRequerySuggested();
    }
}
