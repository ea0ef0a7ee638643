/*
 * Four colour choices for dialogs. Red is first, so it is the default value.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Mvvm.Core.ViewModel.FormOverlay;

namespace Mvvm.Core.ViewModel
{
    public enum DialogColorScheme
    {
        Red,
        Green,
        Black,
        Yellow
    }
}
