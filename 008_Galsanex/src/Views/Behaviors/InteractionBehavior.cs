/*
 * Adds tap and long-press handling to a VisualElement through a toolkit TouchEffect and an
 * AudioFeedbackEffect, both created per behavior in the constructor. Attaching configures the
 * element, hooks the touch effect's completion events, adds both effects and binds their attached
 * properties on the element to this behavior's bindable properties, so commands, parameters,
 * animation settings and the audio flag set on the behavior reach the effects. Completed touches
 * are re-raised as Tapped and completed long presses as LongPressed. Detaching undoes the hooks,
 * bindings and effects.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Galsanex.Views.Effects;
using Xamarin.CommunityToolkit.Effects;
using Xamarin.Forms;

namespace Galsanex.Views.Behaviors
{
	public class InteractionBehavior : BindableBehavior<VisualElement>
	{
		/// <summary>
		/// Subscribes the handler before the behavior is attached, so it runs for every completed
		/// touch once attached.
		/// </summary>
		public static InteractionBehavior Create(EventHandler tapped)
		{
			var behavior = new InteractionBehavior();
			behavior.Tapped += tapped;
			return behavior;
		}
		/// <summary>
		/// These exact effect instances are the ones OnAttachedTo adds to the element and
		/// OnDetachingFrom removes, so they live as long as the behavior.
		/// </summary>
		public InteractionBehavior()
		{
			TouchEffect = new Xamarin.CommunityToolkit.Effects.TouchEffect();
			AudioFeedbackEffect = new AudioFeedbackEffect();
		}

		public int AnimationRadius
		{
			get => (int)GetValue(AnimationRadiusProperty);
			set => SetValue(AnimationRadiusProperty, value);
		}

		/// <summary>
		/// The default of -1 flows through the binding in OnAttachedTo to the TouchEffect
		/// NativeAnimationRadius attached property on the element.
		/// </summary>
		public static readonly BindableProperty AnimationRadiusProperty =
			BindableProperty.Create(nameof(AnimationRadius),
									typeof(int),
									typeof(InteractionBehavior),
									-1,
									BindingMode.OneWay);

	

		public bool IsImplicit { get; internal init; }

		public ICommand LongPressedCommand
		{
			get => (ICommand)GetValue(LongPressedCommandProperty);
			set => SetValue(LongPressedCommandProperty, value);
		}

		public object? LongPressedCommandParameter
		{
			get => GetValue(LongPressedCommandParameterProperty);
			set => SetValue(LongPressedCommandParameterProperty, value);
		}

		public bool PlayAudioFeedbackWhenTapped
		{
			get => (bool)GetValue(PlayAudioFeedbackWhenTappedProperty);
			set => SetValue(PlayAudioFeedbackWhenTappedProperty, value);
		}

		public bool ShowVisualFeedBackWhenTapped
		{
			get => (bool)GetValue(ShowVisualFeedBackWhenTappedProperty);
			set => SetValue(ShowVisualFeedBackWhenTappedProperty, value);
		}

		public ICommand? TappedCommand
		{
			get => (ICommand?)GetValue(TappedCommandProperty);
			set => SetValue(TappedCommandProperty, value);
		}

		public object? TappedCommandParameter
		{
			get => GetValue(TappedCommandParameterProperty);
			set => SetValue(TappedCommandParameterProperty, value);
		}

		internal AudioFeedbackEffect AudioFeedbackEffect { get; }

		internal Xamarin.CommunityToolkit.Effects.TouchEffect TouchEffect { get; }

		protected override void OnAttachedTo(Xamarin.Forms.VisualElement bindable)
		{
			base.OnAttachedTo(bindable);
			// Children of the element keep receiving input, and the native animation flag is set
			// once from the current value before the binding below keeps it in step.
			Xamarin.CommunityToolkit.Effects.TouchEffect.SetShouldMakeChildrenInputTransparent(bindable, false);
			Xamarin.CommunityToolkit.Effects.TouchEffect.SetNativeAnimation(bindable, ShowVisualFeedBackWhenTapped);
			Xamarin.CommunityToolkit.Effects.TouchEffect.SetDisallowTouchThreshold(bindable, 10);
			// OnDetachingFrom removes these same two handlers, so a detach followed by a new
			// attach leaves one handler on each event.
			TouchEffect.Completed += WhenTouchCompletes;
			TouchEffect.LongPressCompleted += WhenLongPressCompletes;
			bindable.Effects.Add(TouchEffect);
			bindable.Effects.Add(AudioFeedbackEffect);
			// Each binding uses this behavior as source and an effect attached property on the
			// element as target; for example, setting TappedCommand on the behavior updates
			// TouchEffect.Command on the element.
			bindable.SetBinding(Xamarin.CommunityToolkit.Effects.TouchEffect.CommandProperty, nameof(TappedCommand), source: this);
			bindable.SetBinding(Xamarin.CommunityToolkit.Effects.TouchEffect.CommandParameterProperty, nameof(TappedCommandParameter), source: this);
			bindable.SetBinding(Xamarin.CommunityToolkit.Effects.TouchEffect.LongPressCommandProperty, nameof(LongPressedCommand), source: this);
			bindable.SetBinding(Xamarin.CommunityToolkit.Effects.TouchEffect.LongPressCommandParameterProperty, nameof(LongPressedCommandParameter), source: this);
			bindable.SetBinding(Xamarin.CommunityToolkit.Effects.TouchEffect.NativeAnimationProperty, nameof(ShowVisualFeedBackWhenTapped), source: this);
			bindable.SetBinding(Xamarin.CommunityToolkit.Effects.TouchEffect.NativeAnimationRadiusProperty, nameof(AnimationRadius), source: this);
			bindable.SetBinding(AudioFeedbackEffect.PlayAudioFeedbackWhenTappedProperty, nameof(Galsanex.Views.Behaviors.InteractionBehavior.PlayAudioFeedbackWhenTapped), source: this);
		}

		//Gestures
		/// <summary>
		/// Occurs when the user long presses the view
		/// </summary>
		public event EventHandler? LongPressed;
		/// <summary>
		/// Occur when the user taps the view
		/// </summary>
		public event EventHandler? Tapped;
		/// <summary>
		/// Mirrors OnAttachedTo, removing the event handlers, all seven bindings and both effects.
		/// </summary>
		protected override void OnDetachingFrom(Xamarin.Forms.VisualElement bindable)
		{
			base.OnDetachingFrom(bindable);
			if (TouchEffect is not null)
			{
				TouchEffect.Completed -= WhenTouchCompletes;
				TouchEffect.LongPressCompleted -= WhenLongPressCompletes;
				bindable.RemoveBinding(Xamarin.CommunityToolkit.Effects.TouchEffect.CommandProperty);
				bindable.RemoveBinding(Xamarin.CommunityToolkit.Effects.TouchEffect.CommandParameterProperty);
				bindable
					.RemoveBinding(Xamarin.CommunityToolkit.Effects.TouchEffect.LongPressCommandProperty);
				bindable
					.RemoveBinding(Xamarin.CommunityToolkit.Effects.TouchEffect.LongPressCommandParameterProperty);
				bindable.RemoveBinding(Xamarin.CommunityToolkit.Effects.TouchEffect.NativeAnimationProperty);
				bindable.RemoveBinding(Xamarin.CommunityToolkit.Effects.TouchEffect.NativeAnimationRadiusProperty);
				bindable.Effects.Remove(TouchEffect);
			}
			if(AudioFeedbackEffect is not null)
			{
				bindable.RemoveBinding(AudioFeedbackEffect.PlayAudioFeedbackWhenTappedProperty);
				bindable.Effects.Remove(AudioFeedbackEffect);
			}
		}

		/// <summary>
		/// Forwards the effect's sender but replaces its event data with EventArgs.Empty.
		/// </summary>
		void WhenLongPressCompletes(object? sender, Xamarin.CommunityToolkit.Effects.LongPressCompletedEventArgs e)
		{
			LongPressed?.Invoke(sender, EventArgs.Empty);
		}

		/// <summary>
		/// The same translation for an ordinary completed touch, which becomes Tapped.
		/// </summary>
		void WhenTouchCompletes(object? sender , TouchCompletedEventArgs e)
		{
			Tapped?.Invoke(sender, EventArgs.Empty);
		}

		public static readonly BindableProperty LongPressedCommandProperty =
			BindableProperty.Create(nameof(LongPressedCommand),
									typeof(ICommand),
									typeof(InteractionBehavior),
									null,
									BindingMode.OneWay);
		public static readonly BindableProperty LongPressedCommandParameterProperty =
					BindableProperty.Create(nameof(LongPressedCommandParameter),
											typeof(object),
											typeof(InteractionBehavior),
											null,
											BindingMode.OneWay);

		public static BindableProperty PlayAudioFeedbackWhenTappedProperty =
			BindableProperty.Create(nameof(PlayAudioFeedbackWhenTapped),
									typeof(bool),
									typeof(InteractionBehavior),
									true,
									BindingMode.OneWay);

		public static readonly BindableProperty ShowVisualFeedBackWhenTappedProperty =
					BindableProperty.Create(nameof(ShowVisualFeedBackWhenTapped),
											typeof(bool),
											typeof(InteractionBehavior),
											true,
											BindingMode.OneWay);
		

		public static readonly BindableProperty TappedCommandProperty =
			BindableProperty.Create(nameof(TappedCommand),
				typeof(ICommand),
				typeof(InteractionBehavior),
				null,
				BindingMode.OneWay);
		
			
			
		public static readonly BindableProperty TappedCommandParameterProperty =
			BindableProperty.Create(nameof(TappedCommandParameter),
									typeof(object),
									typeof(InteractionBehavior),
									null,
									BindingMode.OneWay);
		

	}
}
