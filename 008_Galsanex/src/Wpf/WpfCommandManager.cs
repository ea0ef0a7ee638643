/*
 * Forwards requests to re-evaluate command availability to WPF's CommandManager, dispatching the
 * call through the UI-invoke helper.
 */
using System;
using System.Windows.Input;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;

namespace Galsanex.Wpf
{
    class WpfCommandManager : ICommandManager
    {
        public void InvalidateRequerySuggested()
        {
            System.Mvvm.Current.BeginInvokeOnUI(new Action(CommandManager.InvalidateRequerySuggested));
        }
    }
}
