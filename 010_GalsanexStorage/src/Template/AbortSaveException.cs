namespace Galsanex.Storage.Template;

/// <summary>
/// Thrown while a trait is being saved to stop the save; what was already asked of the user stands
/// and nothing more is written.
/// </summary>
public class AbortSaveException : Exception
{
    public AbortSaveException() : base("The save was aborted")
    {
    }
}
