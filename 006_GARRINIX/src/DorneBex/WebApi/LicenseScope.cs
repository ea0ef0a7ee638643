namespace DorneBex.WebApi.Shared.Models.Enums
{
    /// <summary>
    /// The features a licence grants access to.
    /// </summary>
    public enum LicenseScope
    {
        DataCapture,
        Project,
        Desktop,
    }
}
