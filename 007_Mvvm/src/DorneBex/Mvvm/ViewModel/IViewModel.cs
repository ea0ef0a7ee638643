using System;
using System.ComponentModel;
using GalaSoft.MvvmLight;

namespace DorneBex.Mvvm.ViewModel
{
    /// <summary>
    /// A view model as screens, views and the navigation see it: it notifies property changes and
    /// is cleaned up when its screen is discarded.
    /// </summary>
    public interface IViewModel : INotifyPropertyChanged, ICleanup
    {
        /// <summary>Raised when the view model has been disposed (views unhook from it).</summary>
        event EventHandler Disposed;
    }
}
