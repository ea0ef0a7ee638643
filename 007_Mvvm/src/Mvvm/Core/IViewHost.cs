using System;

namespace Mvvm.Core
{
    /// <summary>
    /// Represents a control with ability to host other views.
    /// </summary>
    public interface IViewHost : IViewNavigation
    {
        bool HasView { get; }

        /// <summary>Gets whether the host is displaying notification content.</summary>
        bool IsNotificationVisible { get; }

        /// <summary>Gets the number of screens in the view stack.</summary>
        int ViewStackCount { get; }

        /// <summary>
        /// NotifyClosing and the Closing event signal that the host is closing.
        /// </summary>
        void NotifyClosing();
        event EventHandler? Closing;
        void Register<TViewModel, TView>() where TViewModel : DorneBex.Mvvm.ViewModel.ViewModelBase where TView : IView;
        /// <summary>
        /// Returns false when no title is available. Check the result before using title.
        /// </summary>
        bool TryGetViewTitle(out string title);
        event EventHandler? InvalidateTitle;
        void RaiseInvalidateTitle();
    }
}
