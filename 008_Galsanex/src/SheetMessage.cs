/*
 * Adds sheet presentation settings (interaction, size, thumb visibility) to a screen-change
 * message; SheetViewModel copies these three values from the message when its screen appears.
 */
using System;
using Mvvm.Core;
using Galsanex.Views.Pages;

namespace Galsanex
{
    public abstract class SheetMessage<T> : ScreenChangeMessage<T>, ISheetMessage where T : DorneBex.Mvvm.ViewModel.ViewModelBase, IScreenViewModel, ISheetViewModel
    {
        protected SheetMessage(T viewmodel, ViewContext context) : base(viewmodel, context)
        {
        }

        protected SheetMessage(ViewContext context) : base(context)
        {
        }

        protected SheetMessage(Uri uri) : base(uri)
        {
        }

        public SheetInteraction SheetInteraction { get; set; }

        public SheetSize SheetSize { get; set; }

        public bool ShowSheetThumb { get; set; }
    }
}
