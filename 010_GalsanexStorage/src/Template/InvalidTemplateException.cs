/*
 * Exception for project templates that fail validation, optionally wrapping the underlying failure
 * as its inner exception.
 */
namespace Galsanex.Storage.Template;

public class InvalidTemplateException : Exception
{
    public InvalidTemplateException(string message) : base(message)
    {
    }

    public InvalidTemplateException(string message, Exception? innerException) : base(message, innerException)
    {
    }
}
