using Galsanex.Model;

namespace Galsanex.ViewModel;

/// <summary>
/// Fixed values of the quick report's record type and field picker.
/// </summary>
internal static class Defaults
{
    /// <summary>
    /// Id of the reserved contact record type; its records get an extra address column.
    /// </summary>
    public static string CONTACT_ID => ReservedForms.IxriVan.Contact.Id;

    /// <summary>
    /// Related record types nested less deep than this are included without a selection of their
    /// own. Related types are fetched below level 1 only, so this covers the first nesting level.
    /// </summary>
    public const int AUTOSELECT_MAX_LEVELS = 2;
}
