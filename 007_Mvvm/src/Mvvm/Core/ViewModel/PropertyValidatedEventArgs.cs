/*
 * Event data naming a property whose validation has just run in the view model.
 */
using System;

namespace Mvvm.Core.ViewModel
{
    public class PropertyValidatedEventArgs : EventArgs
    {
        public PropertyValidatedEventArgs(string propertyName)
        {
            PropertyName = propertyName;
        }

        public string PropertyName { get; }
    }
}
