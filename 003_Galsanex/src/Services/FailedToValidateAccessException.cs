/*
 * Defines an InvalidOperationException subtype that is built only from a message string.
 */
namespace Galsanex.Services;

public class FailedToValidateAccessException : InvalidOperationException
{
    public FailedToValidateAccessException(string message) : base(message)
    {
    }
}
