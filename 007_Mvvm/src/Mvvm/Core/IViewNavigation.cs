/*
 * Tracks a stack of screen-change messages and the current screen. It shows and hides views from
 * screen requests, navigates home or back, and raises ScreenChanged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight;

namespace Mvvm.Core
{
    public interface IViewNavigation
    {
        ScreenChangeMessage CurrentScreen { get; }

        bool IsNavigatingHome { get; }

        ICommand NavigateBackCommand { get; }

        bool CanNavigateBack();

        IReadOnlyList<ScreenChangeMessage> Stack { get; }

        Task HideView(ScreenRequest request);

        Task<bool> NavigateHome();

        event EventHandler ScreenChanged;

        Task ShowView(ScreenRequest request);
    }
}
