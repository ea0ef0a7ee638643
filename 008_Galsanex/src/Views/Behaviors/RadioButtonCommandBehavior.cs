/*
 * Runs a bound command with its parameter whenever the RadioButton it is attached to becomes
 * checked; becoming unchecked does nothing. The CheckedChanged handler is added on attach and
 * removed on detach.
 */
using Xamarin.Forms;

using System;
using System.Windows.Input;

namespace Galsanex.Views.Behaviors
{
    public class RadioButtonCommandBehavior : BindableBehavior<RadioButton>
    {
		public static readonly BindableProperty CommandProperty =
            BindableProperty.Create
            (nameof(Command),
                typeof(ICommand),
                typeof(RadioButtonCommandBehavior));

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public static readonly BindableProperty CommandParameterProperty =
            BindableProperty.Create
            (nameof(CommandParameter),
                typeof(object),
                typeof(RadioButtonCommandBehavior));

        public object? CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        protected override void OnAttachedTo(RadioButton bindable)
        {
            base.OnAttachedTo(bindable);
            bindable.CheckedChanged += WhenCheckedChanges;
        }

		/// <summary>
		/// A null Command or an unchecked button returns without executing. The handler is async
		/// void, so the radio button raising CheckedChanged does not wait for the command to
		/// finish.
		/// </summary>
		private async void WhenCheckedChanges(object? sender, CheckedChangedEventArgs e)
		{
			if (sender is not RadioButton rb)
				return;

			if (rb.IsChecked && Command is not null)
				await Command.ExecuteAsync(CommandParameter);
		}

		protected override void OnDetachingFrom(RadioButton bindable)
        {
            bindable.CheckedChanged -= WhenCheckedChanges;
            base.OnDetachingFrom(bindable);
        }
	}
}
