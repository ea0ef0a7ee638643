/*
 * Turns a toolbar item into one whose image is built from an app icon value, and keeps a read-only
 * flag in step with whether its command can run. When Command changes, the CanExecuteChanged
 * subscription moves from the old command to the new one. Any change of command, parameter or
 * executability recomputes the flag, so bindings on it always see the current state.
 */
using System;
using System.Windows.Input;
using Galsanex.Model;
using Xamarin.Forms;

namespace Galsanex.Views.Controls
{
    /// <summary>
    /// A toolbar item shown by an action bar: its <see cref="Icon"/> becomes the toolbar image and
    /// <see cref="CanCommandExecute"/> follows the command so the bar can show it by
    /// <see cref="Visibility"/>.
    /// </summary>
    public class ActionBarItem : ToolbarItem
    {
        /// <summary>
        /// Each change of Icon builds a new image source and assigns it to IconImageSource. The
        /// default None never passes through this callback, so an item that never sets Icon keeps
        /// whatever IconImageSource it already had.
        /// </summary>
        public static readonly BindableProperty IconProperty = BindableProperty.Create(nameof(Icon), typeof(AppIcon), typeof(ActionBarItem), AppIcon.None, propertyChanged: (b, o, n) => ((ActionBarItem)b).IconImageSource = new AppIconImageSource { Icon = (AppIcon)n });

        /// <summary>
        /// Private key: only this class can write CanCommandExecute, while outside code can bind to
        /// the public property but not set it.
        /// </summary>
        private static readonly BindablePropertyKey CanCommandExecutePropertyKey = BindableProperty.CreateReadOnly(nameof(CanCommandExecute), typeof(bool), typeof(ActionBarItem), false);

        public static readonly BindableProperty CanCommandExecuteProperty = CanCommandExecutePropertyKey.BindableProperty;

        public static readonly BindableProperty VisibilityProperty = BindableProperty.Create(nameof(Visibility), typeof(ButtonVisibility), typeof(ActionBarItem), ButtonVisibility.HasCommand);

        /// <summary>
        /// Remembers the command currently subscribed to, so the handler can be removed from it
        /// later. OnPropertyChanged reports only the property name, never the old command.
        /// </summary>
        private ICommand _subscribedCommand;

        public AppIcon Icon
        {
            get => (AppIcon)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public bool CanCommandExecute => (bool)GetValue(CanCommandExecuteProperty);

        public ButtonVisibility Visibility
        {
            get => (ButtonVisibility)GetValue(VisibilityProperty);
            set => SetValue(VisibilityProperty, value);
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == CommandProperty.PropertyName)
            {
                if (_subscribedCommand != null)
                {
                    _subscribedCommand.CanExecuteChanged -= WhenCanExecuteChanges;
                }

                _subscribedCommand = Command;
                if (_subscribedCommand != null)
                {
                    _subscribedCommand.CanExecuteChanged += WhenCanExecuteChanges;
                }

                // Recomputed at once because a newly assigned command raises CanExecuteChanged
                // only on later changes, not for its present state.
                UpdateCanCommandExecute();
            }
            else if (propertyName == CommandParameterProperty.PropertyName)
            {
                UpdateCanCommandExecute();
            }
        }

        private void WhenCanExecuteChanges(object sender, EventArgs e) => UpdateCanCommandExecute();

        private void UpdateCanCommandExecute() =>
            SetValue(CanCommandExecutePropertyKey, Command?.CanExecute(CommandParameter) ?? false);
    }
}
