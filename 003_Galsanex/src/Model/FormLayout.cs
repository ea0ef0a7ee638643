/*
 * Lists the form layouts; Default is zero, so an unset value means Default.
 */
namespace Galsanex.Model
{
    public enum FormLayout
    {
        Default,
        SingleEntrySpreadsheet
    }
}
