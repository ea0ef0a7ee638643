namespace Galsanex.Services.Georeferencing;

/// <summary>
/// How heavy a reference layer is to move: a light layer is transferred without asking, a single
/// large file or a whole project package asks the user first.
/// </summary>
public enum LayerWeight
{
    Light,
    SingleFile,
    ProjectPackage
}
