namespace Mvvm.Core.Notification
{
    /// <summary>
    /// Kind of template item a cascade delete is about.
    /// </summary>
    public enum TemplateItemType
    {
        RecordType,
        Trait
    }
}
