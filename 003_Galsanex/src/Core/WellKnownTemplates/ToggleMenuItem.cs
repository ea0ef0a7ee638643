using System;
using Galsanex.ViewModel;

namespace Galsanex.Core.WellKnownTemplates
{
    /// <summary>
    /// A menu item that shows an on/off state; selecting it runs its action and flips the state.
    /// </summary>
    public class ToggleMenuItem : MenuItem
    {
        private bool _isOn;

        public ToggleMenuItem(Action<MenuItem> action, string text) : base(action, text)
        {
            var toggleAction = Action;
            Action = async item =>
            {
                await toggleAction(item);
                IsOn = !IsOn;
            };
        }

        public bool IsOn
        {
            get => _isOn;
            set => SetProperty(ref _isOn, value);
        }
    }
}
