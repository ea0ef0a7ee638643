using System;

namespace Galsanex.Views.Controls.ModalPages
{
    /// <summary>
    /// Where a pick list selector shows its header; with DropDown set, the header is shown as the
    /// label above the drop down and as its placeholder.
    /// </summary>
    [Flags]
    public enum PickListHeaderDisplayFlags
    {
        None = 0,
        DropDown = 1,
        All = DropDown
    }
}
