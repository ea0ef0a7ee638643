/*
 * Event data that carries one sheet page, fixed when the event is raised.
 */
using Galsanex.Views.Pages;

namespace Galsanex.Views
{
    public class SheetEventArgs : AsyncEventArgs
    {
        public SheetEventArgs(SheetPage sheet)
        {
            Sheet = sheet;
        }

        public SheetPage Sheet { get; }
    }
}
