/*
 * Contract for entering a text string as if the user had typed it.
 */
namespace Galsanex.Ioc;

public interface IInputSimulator
{
    void SimulateTextEntry(string text);
}
