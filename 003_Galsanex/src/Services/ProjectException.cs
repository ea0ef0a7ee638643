/*
 * Exception hierarchy for project and template operations. ProjectExistsException refines
 * ProjectException, while TemplateExistsException and TemplateObsoleteException refine
 * TemplateException. Callers can catch a whole family or a single case. The two bases derive
 * directly from Exception and not from each other.
 */
namespace Galsanex.Services;

public class ProjectException : Exception
{
    public ProjectException() { }

    public ProjectException(string message) : base(message) { }

    public ProjectException(string message, Exception innerException) : base(message, innerException) { }
}

public class ProjectExistsException : ProjectException
{
    public ProjectExistsException() { }

    public ProjectExistsException(string message) : base(message) { }

    public ProjectExistsException(string message, Exception innerException) : base(message, innerException) { }
}

public class TemplateException : Exception
{
    public TemplateException() { }

    public TemplateException(string message) : base(message) { }

    public TemplateException(string message, Exception innerException) : base(message, innerException) { }
}

public class TemplateExistsException : TemplateException
{
    public TemplateExistsException() { }

    public TemplateExistsException(string message) : base(message) { }

    public TemplateExistsException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
/// This class has only a parameterless constructor, so it always carries the default exception
/// message.
/// </summary>
public class TemplateObsoleteException : TemplateException
{
    public TemplateObsoleteException() { }
}
