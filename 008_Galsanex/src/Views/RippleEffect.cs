using System;
using System.Linq;
using Galsanex.Views.Behaviors;
using Xamarin.Forms;

namespace Galsanex.Views
{
    /// <summary>
    /// Event data for a tapped map geometry. The geometry is set once in the constructor and
    /// exposed read-only.
    /// </summary>
    public class GeometryTappedEventArgs : EventArgs
    {
        public GeometryTappedEventArgs(ViewModel.Map.ScreenGeometryViewModel geometry)
        {
            this.Geometry = geometry;
        }

        public ViewModel.Map.ScreenGeometryViewModel Geometry { get; }
    }

    /// <summary>
    ///     The interaction effect.
    /// </summary>
    public static class Interaction    
    {
        /// <summary>
        /// Every property in this class routes its change callback to UpdateImplicitEffect. Setting
        /// any one of them on a view therefore re-syncs the implicit behavior. The radius default
        /// of -1 is copied to the behavior unchanged.
        /// </summary>
        public static readonly BindableProperty AnimationRadiusProperty = 
            BindableProperty.Create("AnimationRadius", typeof(int), typeof(Behaviors.InteractionBehavior), -1, BindingMode.TwoWay, null, (bindable, oldvalue, newvalue) => UpdateImplicitEffect(bindable, oldvalue, newvalue));

        /// <summary>
        ///     The play audio feedback when tapped property.
        /// </summary>
        public static BindableProperty PlayAudioFeedbackWhenTappedProperty = 
            BindableProperty.CreateAttached("PlayAudioFeedbackWhenTapped", typeof(bool), typeof(Interaction), true, BindingMode.TwoWay, null, (bindable, oldvalue, newvalue) => UpdateImplicitEffect(bindable, oldvalue, newvalue));

        /// <summary>
        ///     The tapped command property.
        /// </summary>
        public static readonly BindableProperty TappedCommandProperty = 
            BindableProperty.CreateAttached("TappedCommand", typeof(System.Windows.Input.ICommand), typeof(Interaction), default(System.Windows.Input.ICommand), BindingMode.TwoWay, null, (bindable, oldvalue, newvalue) => UpdateImplicitEffect(bindable, oldvalue, newvalue));

        /// <summary>
        ///     The tapped command parameter property.
        /// </summary>
        public static readonly BindableProperty TappedCommandParameterProperty = 
            BindableProperty.CreateAttached("TappedCommandParameter", typeof(object), typeof(Interaction), null, BindingMode.TwoWay, null, (bindable, oldvalue, newvalue) => UpdateImplicitEffect(bindable, oldvalue, newvalue));

        /// <summary>
        ///     The long pressed command property.
        /// </summary>
        public static readonly BindableProperty LongPressedCommandProperty = 
            BindableProperty.CreateAttached("LongPressedCommand", typeof(System.Windows.Input.ICommand), typeof(Interaction), default(System.Windows.Input.ICommand), BindingMode.TwoWay, null, (bindable, oldvalue, newvalue) => UpdateImplicitEffect(bindable, oldvalue, newvalue));

        /// <summary>
        ///     The long pressed command parameter property.
        /// </summary>
        public static readonly BindableProperty LongPressedCommandParameterProperty = 
            BindableProperty.CreateAttached("LongPressedCommandParameter", typeof(object), typeof(Interaction), null, BindingMode.TwoWay, null, (bindable, oldvalue, newvalue) => UpdateImplicitEffect(bindable, oldvalue, newvalue));

        /// <summary>
        ///     The show visual feed back when tapped property.
        /// </summary>
        public static readonly BindableProperty ShowVisualFeedBackWhenTappedProperty = 
            BindableProperty.CreateAttached("ShowVisualFeedBackWhenTapped", typeof(bool), typeof(Interaction), true, BindingMode.TwoWay, null, (bindable, oldvalue, newvalue) => UpdateImplicitEffect(bindable, oldvalue, newvalue));

        /// <summary>
        ///     The set animation radius.
        /// </summary>
        /// <param name="bindable">
        ///     The bindable.
        /// </param>
        /// <param name="value">
        ///     The value.
        /// </param>
        public static void SetAnimationRadius(BindableObject bindable, int value)
        {
            // Setters return silently on a null target, while the getters below throw. Callers
            // that may hold null should go through a setter.
            if (bindable == null)
            {
                return;
            }

            bindable.SetValue(AnimationRadiusProperty, value);
        }

        /// <summary>
        ///     The get animation radius.
        /// </summary>
        /// <param name="bindable">
        ///     The bindable.
        /// </param>
        /// <returns>
        ///     The <see cref="int" />.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        ///     The argument is null.
        /// </exception>
        public static int GetAnimationRadius(BindableObject bindable)
        {
            // Getters throw on null. UpdateImplicitEffect calls them only after confirming a
            // non-null VisualElement.
            if (bindable == null)
            {
                throw new ArgumentNullException(nameof(bindable));
            }
            return (int)bindable.GetValue(AnimationRadiusProperty);
        }

        /// <summary>
        ///     The get play audio feedback when tapped.
        /// </summary>
        /// <param name="bindable">
        ///     The bindable.
        /// </param>
        /// <returns>
        ///     The <see cref="bool" />.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        ///     The argument is null.
        /// </exception>
        public static bool GetPlayAudioFeedbackWhenTapped(BindableObject bindable)
        {
            if (bindable == null)
            {
                throw new ArgumentNullException(nameof(bindable));
            }

            return (bool)bindable.GetValue(PlayAudioFeedbackWhenTappedProperty);
        }

        /// <summary>
        ///     The get show visual feed back when tapped.
        /// </summary>
        /// <param name="bindable">
        ///     The bindable.
        /// </param>
        /// <returns>
        ///     The <see cref="bool" />.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        ///     The argument is null.
        /// </exception>
        public static bool GetShowVisualFeedBackWhenTapped(BindableObject bindable)
        {
            if (bindable == null)
            {
                throw new ArgumentNullException(nameof(bindable));
            }

            return (bool)bindable.GetValue(ShowVisualFeedBackWhenTappedProperty);
        }

        /// <summary>
        ///     The get tapped command.
        /// </summary>
        /// <param name="bindable">
        ///     The bindable.
        /// </param>
        /// <returns>
        ///     The <see cref="System.Windows.Input.ICommand" />.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        ///     The argument is null
        /// </exception>
        public static System.Windows.Input.ICommand GetTappedCommand(BindableObject bindable)
        {
            if (bindable == null)
            {
                throw new ArgumentNullException(nameof(bindable));
            }

            return (System.Windows.Input.ICommand)bindable.GetValue(TappedCommandProperty);
        }

        /// <summary>
        ///     The get tapped command parameter.
        /// </summary>
        /// <param name="bindable">
        ///     The bindable.
        /// </param>
        /// <returns>
        ///     The <see cref="object" />.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        ///     The argument is null.
        /// </exception>
        public static object GetTappedCommandParameter(BindableObject bindable)
        {
            if (bindable == null)
            {
                throw new ArgumentNullException(nameof(bindable));
            }

            return bindable.GetValue(TappedCommandParameterProperty);
        }

        /// <summary>
        ///     The get long pressed command.
        /// </summary>
        /// <param name="bindable">
        ///     The bindable.
        /// </param>
        /// <returns>
        ///     The <see cref="System.Windows.Input.ICommand" />.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        ///     The argument is null.
        /// </exception>
        public static System.Windows.Input.ICommand GetLongPressedCommand(BindableObject bindable)
        {
            if (bindable == null)
            {
                throw new ArgumentNullException(nameof(bindable));
            }

            return (System.Windows.Input.ICommand)bindable.GetValue(LongPressedCommandProperty);
        }

        /// <summary>
        ///     The get long pressed command parameter.
        /// </summary>
        /// <param name="bindable">
        ///     The bindable.
        /// </param>
        /// <returns>
        ///     The <see cref="object" />.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        ///     The argument is null.
        /// </exception>
        public static object GetLongPressedCommandParameter(BindableObject bindable)
        {
            if (bindable == null)
            {
                throw new ArgumentNullException(nameof(bindable));
            }

            return bindable.GetValue(LongPressedCommandParameterProperty);
        }

        /// <summary>
        ///     The set play audio feedback when tapped.
        /// </summary>
        /// <param name="bindable">
        ///     The bindable.
        /// </param>
        /// <param name="value">
        ///     The value.
        /// </param>
        public static void SetPlayAudioFeedbackWhenTapped(BindableObject bindable, bool value)
        {
            if (bindable == null)
            {
                return;
            }

            bindable.SetValue(PlayAudioFeedbackWhenTappedProperty, value);
        }

        /// <summary>
        ///     The set show visual feed back when tapped.
        /// </summary>
        /// <param name="bindable">
        ///     The bindable.
        /// </param>
        /// <param name="value">
        ///     The value.
        /// </param>
        public static void SetShowVisualFeedBackWhenTapped(BindableObject bindable, bool value)
        {
            if (bindable == null)
            {
                return;
            }

            bindable.SetValue(ShowVisualFeedBackWhenTappedProperty, value);
        }

        /// <summary>
        ///     The set tapped command.
        /// </summary>
        /// <param name="bindable">
        ///     The bindable.
        /// </param>
        /// <param name="value">
        ///     The value.
        /// </param>
        public static void SetTappedCommand(BindableObject bindable, System.Windows.Input.ICommand value)
        {
            if (bindable == null)
            {
                return;
            }

            bindable.SetValue(TappedCommandProperty, value);
        }

        /// <summary>
        ///     The set long pressed command_ property.
        /// </summary>
        /// <param name="bindable">
        ///     The bindable.
        /// </param>
        /// <param name="value">
        ///     The value.
        /// </param>
        public static void SetLongPressedCommand(BindableObject bindable, System.Windows.Input.ICommand value)
        {
            if (bindable == null)
            {
                return;
            }

            bindable.SetValue(LongPressedCommandProperty, value);
        }

        /// <summary>
        ///     The set tapped command parameter.
        /// </summary>
        /// <param name="bindable">
        ///     The bindable.
        /// </param>
        /// <param name="value">
        ///     The value.
        /// </param>
        public static void SetTappedCommandParameter(BindableObject bindable, object value)
        {
            if (bindable == null)
            {
                return;
            }

            bindable.SetValue(TappedCommandParameterProperty, value);
        }

        /// <summary>
        ///     The set long pressed command parameter.
        /// </summary>
        /// <param name="bindable">
        ///     The bindable.
        /// </param>
        /// <param name="value">
        ///     The value.
        /// </param>
        public static void SetLongPressedCommandParameter(BindableObject bindable, object value)
        {
            if (bindable == null)
            {
                return;
            }

            bindable.SetValue(LongPressedCommandParameterProperty, value);
        }

        /// <summary>
        ///     The update implicit effect.
        /// </summary>
        /// <param name="bindable">
        ///     The bindable.
        /// </param>
        /// <param name="oldvalue">
        ///     The oldvalue.
        /// </param>
        /// <param name="newvalue">
        ///     The newvalue.
        /// </param>
        private static void UpdateImplicitEffect(BindableObject bindable, object oldvalue, object newvalue)
        {
            // On anything other than a VisualElement the values are stored, but no behavior is
            // ever added.
            var visualElement = bindable as VisualElement;
            if (visualElement == null)
            {
                return;
            }

            var tappedCommand = GetTappedCommand(bindable);
            var longpressedCommand = GetLongPressedCommand(bindable);
            // A behavior exists only while at least one command is set. Feedback flags, radius and
            // parameters alone never create one.
            var hasEventHandler = tappedCommand != null || longpressedCommand != null;
            // Only the behavior flagged IsImplicit is managed here, so an InteractionBehavior
            // added explicitly in XAML or code is never replaced or removed. FirstOrDefault means
            // at most one implicit behavior is touched.
            var interActionImplicitEffect = visualElement.Behaviors.OfType<InteractionBehavior>().FirstOrDefault(i => i.IsImplicit);

            if (!hasEventHandler)
            {
                if (interActionImplicitEffect != null)
                {
                    // Clearing the last command detaches the behavior, for example setting
                    // TappedCommand to null while LongPressedCommand is already null. The other
                    // attached values stay on the view and are copied again once a command
                    // returns.
                    visualElement.Behaviors.Remove(interActionImplicitEffect);
                }
            }
            else
            {
                // The behavior is created on the first command, so views without commands carry no
                // behavior.
                if (interActionImplicitEffect == null)
                {
                    interActionImplicitEffect = new InteractionBehavior { IsImplicit = true };
                    visualElement.Behaviors.Add(interActionImplicitEffect);
                }
            }

            // After a removal, the local still references the detached behavior. This return keeps
            // that behavior's properties from being written.
            if (!hasEventHandler)
            {
                return;
            }

            // All seven values are recopied on every change, which makes the order of XAML
            // attributes irrelevant. A TappedCommandParameter set before TappedCommand is skipped
            // at first because no command exists yet. It is copied once the command arrives.
            // Values are always read back from the view, never taken from the callback arguments.
            interActionImplicitEffect.TappedCommand = tappedCommand;
            interActionImplicitEffect.TappedCommandParameter = GetTappedCommandParameter(visualElement);
            interActionImplicitEffect.LongPressedCommand = longpressedCommand;
            interActionImplicitEffect.LongPressedCommandParameter = GetLongPressedCommandParameter(visualElement);
            interActionImplicitEffect.ShowVisualFeedBackWhenTapped = GetShowVisualFeedBackWhenTapped(visualElement);
            interActionImplicitEffect.PlayAudioFeedbackWhenTapped = GetPlayAudioFeedbackWhenTapped(visualElement);
            interActionImplicitEffect.AnimationRadius = GetAnimationRadius(visualElement);
        }
    }
}
