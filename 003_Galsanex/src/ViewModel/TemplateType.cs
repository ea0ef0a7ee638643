namespace Galsanex.ViewModel;

/// <summary>
/// Enumerated values of Templates that represent pre-defined json template
/// files, or templates to reconfigure an existing project
/// </summary>
public enum TemplateType
{
    /// <summary>
    /// Predefined .json Files that are embedded resources in the Galsanex.ViewModel project
    /// </summary>
    Predefined,

    /// <summary>
    /// File based, user can find a .json file locally that represents a template
    /// </summary>
    File,

    /// <summary>
    /// Copy existing project into a new Project
    /// </summary>
    ExistingProject
}
