/*
 * Keeps a sheet's presentation settings as view-model properties: OnAppearing copies them from the
 * incoming ISheetMessage, then runs the base screen handling.
 */
using System.Threading.Tasks;
using Mvvm.Core;
using Mvvm.Core.ViewModel;
using Galsanex.Views.Pages;

namespace Galsanex
{
    public abstract class SheetViewModel<T> : ScreenViewModel<T>, ISheetViewModel where T : ScreenChangeMessage, ISheetMessage
    {
        private SheetInteraction _sheetInteraction;
        private SheetSize _sheetSize;
        private bool _showSheetThumb;

        public SheetInteraction SheetInteraction
        {
            get => _sheetInteraction;
            // The setters are private, so within this class only OnAppearing changes these values.
            private set => Set(ref _sheetInteraction, value);
        }

        public SheetSize SheetSize
        {
            get => _sheetSize;
            private set => Set(ref _sheetSize, value);
        }

        public bool ShowSheetThumb
        {
            get => _showSheetThumb;
            private set => Set(ref _showSheetThumb, value);
        }

        public override Task OnAppearing(T message)
        {
            // The values are assigned before base.OnAppearing runs, so they are already set while
            // the base handling executes.
            SheetInteraction = message.SheetInteraction;
            SheetSize = message.SheetSize;
            ShowSheetThumb = message.ShowSheetThumb;

            return base.OnAppearing(message);
        }
    }
}
