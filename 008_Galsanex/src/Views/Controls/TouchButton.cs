/*
 * Turns a templated view into a tappable button. A tap gesture added in the constructor calls
 * SendClicked, which raises Clicked and then runs Command if it can. The Command property's change
 * callback moves the CanExecuteChanged subscription from the old command to the new one. Any
 * change of command, parameter or executability rewrites the read-only CanCommandExecute.
 * Selection adds a Selected visual state ahead of the usual ones, and values such as border,
 * corner radius and shadow are only stored for the template.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace Galsanex.Views.Controls
{
    /// <summary>
    /// Base of the templated buttons: a tap runs <see cref="Command"/> and raises
    /// <see cref="Clicked"/>; <see cref="CanCommandExecute"/> follows the command so styles can
    /// hide or dim the button by <see cref="Visibility"/>.
    /// </summary>
    public class TouchButton : TemplatedView
    {
        /// <summary>
        /// The callback receives both the old and the new command, so no field is needed to
        /// remember which command holds the subscription.
        /// </summary>
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(TouchButton), null, propertyChanged: (b, o, n) => ((TouchButton)b).OnCommandChanged((ICommand)o, (ICommand)n));

        /// <summary>
        /// A new parameter can change what CanExecute returns, so the flag is recomputed.
        /// </summary>
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(TouchButton), null, propertyChanged: (b, o, n) => ((TouchButton)b).UpdateCanCommandExecute());

        /// <summary>
        /// Private key: only UpdateCanCommandExecute writes the flag, and bindings can only read
        /// it.
        /// </summary>
        private static readonly BindablePropertyKey CanCommandExecutePropertyKey = BindableProperty.CreateReadOnly(nameof(CanCommandExecute), typeof(bool), typeof(TouchButton), false);

        public static readonly BindableProperty CanCommandExecuteProperty = CanCommandExecutePropertyKey.BindableProperty;

        /// <summary>
        /// Always by default, whereas ActionBarItem starts at HasCommand.
        /// </summary>
        public static readonly BindableProperty VisibilityProperty = BindableProperty.Create(nameof(Visibility), typeof(ButtonVisibility), typeof(TouchButton), ButtonVisibility.Always);

        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(TouchButton), Color.Default);

        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(nameof(CornerRadius), typeof(double), typeof(TouchButton), 0d);

        public static readonly BindableProperty ShowBorderProperty = BindableProperty.Create(nameof(ShowBorder), typeof(bool), typeof(TouchButton), true);

        public static readonly BindableProperty ShowShadowProperty = BindableProperty.Create(nameof(ShowShadow), typeof(bool), typeof(TouchButton), false);

        public static readonly BindableProperty ContentHorizontalOptionsProperty = BindableProperty.Create(nameof(ContentHorizontalOptions), typeof(LayoutOptions), typeof(TouchButton), LayoutOptions.Fill);

        public static readonly BindableProperty ContentVerticalOptionsProperty = BindableProperty.Create(nameof(ContentVerticalOptions), typeof(LayoutOptions), typeof(TouchButton), LayoutOptions.Fill);

        /// <summary>
        /// Each IsSelected change reruns ChangeVisualState, so the Selected state is entered or
        /// left at once.
        /// </summary>
        public static readonly BindableProperty IsSelectedProperty = BindableProperty.Create(nameof(IsSelected), typeof(bool), typeof(TouchButton), false, propertyChanged: (b, o, n) => ((TouchButton)b).ChangeVisualState());

        public TouchButton()
        {
            var tap = new TapGestureRecognizer();
            // Every tap goes through SendClicked. Code calling SendClicked directly gets the same
            // enabled check and the same order of event and command.
            tap.Tapped += (_, _) => SendClicked();
            GestureRecognizers.Add(tap);
        }

        public event EventHandler Clicked;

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

        /// <summary>Whether <see cref="Command"/> can run with <see cref="CommandParameter"/> now; false without a command.</summary>
        public bool CanCommandExecute => (bool)GetValue(CanCommandExecuteProperty);

        public ButtonVisibility Visibility
        {
            get => (ButtonVisibility)GetValue(VisibilityProperty);
            set => SetValue(VisibilityProperty, value);
        }

        public Color BorderColor
        {
            get => (Color)GetValue(BorderColorProperty);
            set => SetValue(BorderColorProperty, value);
        }

        public double CornerRadius
        {
            get => (double)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        public bool ShowBorder
        {
            get => (bool)GetValue(ShowBorderProperty);
            set => SetValue(ShowBorderProperty, value);
        }

        public bool ShowShadow
        {
            get => (bool)GetValue(ShowShadowProperty);
            set => SetValue(ShowShadowProperty, value);
        }

        public LayoutOptions ContentHorizontalOptions
        {
            get => (LayoutOptions)GetValue(ContentHorizontalOptionsProperty);
            set => SetValue(ContentHorizontalOptionsProperty, value);
        }

        public LayoutOptions ContentVerticalOptions
        {
            get => (LayoutOptions)GetValue(ContentVerticalOptionsProperty);
            set => SetValue(ContentVerticalOptionsProperty, value);
        }

        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        /// <summary>
        /// A tap: nothing happens while disabled; otherwise Clicked is raised and the command runs
        /// when it can.
        /// </summary>
        public void SendClicked()
        {
            if (!IsEnabled)
            {
                return;
            }

            // Clicked is raised before the command runs, and is raised even when there is no
            // command or it cannot execute.
            Clicked?.Invoke(this, EventArgs.Empty);

            // CanExecute is asked again here instead of reading CanCommandExecute, so a command
            // whose state changed without raising its event is still checked before it runs.
            if (Command?.CanExecute(CommandParameter) == true)
            {
                Command.Execute(CommandParameter);
            }
        }

        protected override void ChangeVisualState()
        {
            // Selected applies only while enabled. A disabled, selected button falls back to the
            // base states, so its disabled look wins.
            if (IsEnabled && IsSelected)
            {
                VisualStateManager.GoToState(this, "Selected");
                return;
            }

            base.ChangeVisualState();
        }

        private void OnCommandChanged(ICommand oldCommand, ICommand newCommand)
        {
            if (oldCommand != null)
            {
                // Detaching from the old command stops its later CanExecuteChanged events from
                // updating this button.
                oldCommand.CanExecuteChanged -= WhenCanExecuteChanges;
            }

            if (newCommand != null)
            {
                newCommand.CanExecuteChanged += WhenCanExecuteChanges;
            }

            // Runs after resubscribing so the flag reflects the new command right away. A null
            // command gives false.
            UpdateCanCommandExecute();
        }

        private void WhenCanExecuteChanges(object sender, EventArgs e) => UpdateCanCommandExecute();

        private void UpdateCanCommandExecute() =>
            SetValue(CanCommandExecutePropertyKey, Command?.CanExecute(CommandParameter) ?? false);
    }
}
