/*
 * Produces views by generic type, Type object or view model, and keeps view-model-to-view
 * registrations. The view models must implement MvvmLight's ICleanup.
 */
using System;

namespace Mvvm.Core
{
    public interface IViewFactory
    {
        IView GetView<TOut>() where TOut : IView;
        IView GetView(Type viewType);
        IView GetView(GalaSoft.MvvmLight.ICleanup viewModel);
        IView GetViewForViewModel<TViewModel>() where TViewModel : GalaSoft.MvvmLight.ICleanup;
        void Register<TViewModel, TView>() where TViewModel : GalaSoft.MvvmLight.ICleanup where TView : IView;
        Type GetViewType(GalaSoft.MvvmLight.ICleanup viewModel);
    }
}
