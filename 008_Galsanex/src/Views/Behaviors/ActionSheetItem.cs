/*
 * Holds a command, its parameter, an icon, a label and a visibility for one action-sheet entry.
 * Setting Command moves the CanExecuteChanged subscription from the old command to the new one. A
 * new command, a new parameter or a CanExecuteChanged signal each recompute the read-only
 * CanCommandExecute. RaiseTapped raises Tapped for whoever shows the sheet.
 */
using System;
using System.Windows.Input;
using Galsanex.Model;
using Galsanex.Views.Controls;
using Xamarin.Forms;

namespace Galsanex.Views.Behaviors
{
    /// <summary>
    /// One entry of an action sheet: an icon and a label for a command. CanCommandExecute
    /// follows the command, so the sheet lists only items that can run.
    /// </summary>
    public class ActionSheetItem : BindableObject
    {
        /// <summary>
        /// Both the old and the new command are passed, so the handler can move the
        /// CanExecuteChanged subscription.
        /// </summary>
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(ActionSheetItem), null, propertyChanged: (b, o, n) => ((ActionSheetItem)b).OnCommandChanged((ICommand)o, (ICommand)n));

        /// <summary>
        /// CanExecute depends on the parameter, so a new parameter recomputes CanCommandExecute.
        /// </summary>
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(ActionSheetItem), null, propertyChanged: (b, o, n) => ((ActionSheetItem)b).UpdateCanCommandExecute());

        public static readonly BindableProperty IconProperty = BindableProperty.Create(nameof(Icon), typeof(AppIcon), typeof(ActionSheetItem), AppIcon.None);

        public static readonly BindableProperty LabelProperty = BindableProperty.Create(nameof(Label), typeof(string), typeof(ActionSheetItem), null);

        public static readonly BindableProperty VisibilityProperty = BindableProperty.Create(nameof(Visibility), typeof(ButtonVisibility), typeof(ActionSheetItem), ButtonVisibility.Always);

        /// <summary>
        /// The key is private, so only this class can set CanCommandExecute; outside code sees only
        /// the read-only property below.
        /// </summary>
        private static readonly BindablePropertyKey CanCommandExecutePropertyKey = BindableProperty.CreateReadOnly(nameof(CanCommandExecute), typeof(bool), typeof(ActionSheetItem), false);

        public static readonly BindableProperty CanCommandExecuteProperty = CanCommandExecutePropertyKey.BindableProperty;

        /// <summary>Raised when the item is tapped in the sheet, before its command runs.</summary>
        public event EventHandler Tapped;

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        public AppIcon Icon
        {
            get => (AppIcon)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public string Label
        {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public ButtonVisibility Visibility
        {
            get => (ButtonVisibility)GetValue(VisibilityProperty);
            set => SetValue(VisibilityProperty, value);
        }

        public bool CanCommandExecute => (bool)GetValue(CanCommandExecuteProperty);

        /// <summary>
        /// Public so the sheet can raise it for the item that was tapped.
        /// </summary>
        public void RaiseTapped() => Tapped?.Invoke(this, EventArgs.Empty);

        private void OnCommandChanged(ICommand oldCommand, ICommand newCommand)
        {
            if (oldCommand != null)
            {
                // Unhooking the old command stops it from updating this item after it has been
                // replaced.
                oldCommand.CanExecuteChanged -= WhenCanExecuteChanges;
            }

            if (newCommand != null)
            {
                newCommand.CanExecuteChanged += WhenCanExecuteChanges;
            }

            // Recomputed at once, so the flag matches the new command before it raises any event
            // of its own.
            UpdateCanCommandExecute();
        }

        private void WhenCanExecuteChanges(object sender, EventArgs e) => UpdateCanCommandExecute();

        /// <summary>
        /// A null command gives false.
        /// </summary>
        private void UpdateCanCommandExecute() =>
            SetValue(CanCommandExecutePropertyKey, Command?.CanExecute(CommandParameter) ?? false);
    }
}
