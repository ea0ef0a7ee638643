// Stand-in for Xamarin.CommunityToolkit: the toolkit's effects. Their platform halves do not exist here;
// the touch effect runs its commands and events when told a touch ended (what a platform effect would do),
// and the lifecycle effect reports the element joining and leaving the visual tree.
using System.Windows.Input;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Effects
{
    public class TouchCompletedEventArgs : EventArgs
    {
        public TouchCompletedEventArgs(object parameter) => Parameter = parameter;

        public object Parameter { get; }
    }

    public class LongPressCompletedEventArgs : EventArgs
    {
        public LongPressCompletedEventArgs(object parameter) => Parameter = parameter;

        public object Parameter { get; }
    }

    public class TouchEffect : RoutingEffect
    {
        public static readonly BindableProperty CommandProperty = Attached("Command", typeof(ICommand), null);
        public static readonly BindableProperty CommandParameterProperty = Attached("CommandParameter", typeof(object), null);
        public static readonly BindableProperty LongPressCommandProperty = Attached("LongPressCommand", typeof(ICommand), null);
        public static readonly BindableProperty LongPressCommandParameterProperty = Attached("LongPressCommandParameter", typeof(object), null);
        public static readonly BindableProperty NativeAnimationProperty = Attached("NativeAnimation", typeof(bool), false);
        public static readonly BindableProperty NativeAnimationRadiusProperty = Attached("NativeAnimationRadius", typeof(int), -1);
        public static readonly BindableProperty ShouldMakeChildrenInputTransparentProperty = Attached("ShouldMakeChildrenInputTransparent", typeof(bool), true);
        public static readonly BindableProperty DisallowTouchThresholdProperty = Attached("DisallowTouchThreshold", typeof(int), 0);

        public TouchEffect()
            : base("Xamarin.CommunityToolkit.TouchEffect")
        {
        }

        public event EventHandler<TouchCompletedEventArgs> Completed;

        public event EventHandler<LongPressCompletedEventArgs> LongPressCompleted;

        public static void SetShouldMakeChildrenInputTransparent(BindableObject b, bool value) => b.SetValue(ShouldMakeChildrenInputTransparentProperty, value);

        public static void SetNativeAnimation(BindableObject b, bool value) => b.SetValue(NativeAnimationProperty, value);

        public static void SetDisallowTouchThreshold(BindableObject b, int value) => b.SetValue(DisallowTouchThresholdProperty, value);

        /// <summary>A tap on <paramref name="element"/> ended: runs its command, then raises Completed.</summary>
        public void HandleTouchCompleted(BindableObject element)
        {
            var parameter = element.GetValue(CommandParameterProperty);
            Run((ICommand)element.GetValue(CommandProperty), parameter);
            Completed?.Invoke(element, new TouchCompletedEventArgs(parameter));
        }

        /// <summary>A long press on <paramref name="element"/> ended: runs its long-press command, then raises LongPressCompleted.</summary>
        public void HandleLongPressCompleted(BindableObject element)
        {
            var parameter = element.GetValue(LongPressCommandParameterProperty);
            Run((ICommand)element.GetValue(LongPressCommandProperty), parameter);
            LongPressCompleted?.Invoke(element, new LongPressCompletedEventArgs(parameter));
        }

        private static void Run(ICommand command, object parameter)
        {
            if (command?.CanExecute(parameter) == true)
            {
                command.Execute(parameter);
            }
        }

        private static BindableProperty Attached(string name, Type type, object defaultValue) =>
            BindableProperty.CreateAttached(name, type, typeof(TouchEffect), defaultValue);
    }

    public class LifecycleEffect : RoutingEffect
    {
        public LifecycleEffect()
            : base("Xamarin.CommunityToolkit.LifecycleEffect")
        {
        }

        public event EventHandler Loaded;

        public event EventHandler Unloaded;

        /// <summary>
        /// Loaded fires here when the element already has a parent, and later on each Parent
        /// change, with Unloaded on detach or when Parent becomes null. The library's effect raises
        /// both events from its platform views as the native view loads and unloads.
        /// </summary>
        protected override void OnAttached()
        {
            base.OnAttached();
            if (Element is VisualElement element)
            {
                element.PropertyChanged += WhenElementPropertyChanges;
                if (element.Parent != null)
                {
                    Loaded?.Invoke(element, EventArgs.Empty);
                }
            }
        }

        protected override void OnDetached()
        {
            if (Element is VisualElement element)
            {
                element.PropertyChanged -= WhenElementPropertyChanges;
                Unloaded?.Invoke(element, EventArgs.Empty);
            }

            base.OnDetached();
        }

        private void WhenElementPropertyChanges(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Element.Parent))
            {
                if (((Element)sender).Parent != null)
                {
                    Loaded?.Invoke(sender, EventArgs.Empty);
                }
                else
                {
                    Unloaded?.Invoke(sender, EventArgs.Empty);
                }
            }
        }
    }

    public class SafeAreaEffect : RoutingEffect
    {
        public static readonly BindableProperty SafeAreaProperty =
            BindableProperty.CreateAttached("SafeArea", typeof(SafeArea), typeof(SafeAreaEffect), default(SafeArea),
                propertyChanged: (b, o, n) => UpdateEffect(b as View, (SafeArea)n));

        public SafeAreaEffect()
            : base("Xamarin.CommunityToolkit.SafeAreaEffect")
        {
        }

        public static SafeArea GetSafeArea(BindableObject b) => (SafeArea)b.GetValue(SafeAreaProperty);

        public static void SetSafeArea(BindableObject b, SafeArea value) => b.SetValue(SafeAreaProperty, value);

        private static void UpdateEffect(View view, SafeArea safeArea)
        {
            if (view == null)
            {
                return;
            }

            var effect = view.Effects.OfType<SafeAreaEffect>().FirstOrDefault();
            if (safeArea.IsEmpty && effect != null)
            {
                view.Effects.Remove(effect);
            }
            else if (!safeArea.IsEmpty && effect == null)
            {
                view.Effects.Add(new SafeAreaEffect());
            }
        }
    }

    public class IconTintColorEffect : RoutingEffect
    {
        public static readonly BindableProperty TintColorProperty =
            BindableProperty.CreateAttached("TintColor", typeof(Color), typeof(IconTintColorEffect), default(Color),
                propertyChanged: (b, o, n) => UpdateEffect(b as View, (Color)n));

        public IconTintColorEffect()
            : base("Xamarin.CommunityToolkit.IconTintColorEffect")
        {
        }

        public static Color GetTintColor(BindableObject b) => (Color)b.GetValue(TintColorProperty);

        public static void SetTintColor(BindableObject b, Color value) => b.SetValue(TintColorProperty, value);

        private static void UpdateEffect(View view, Color color)
        {
            if (view == null)
            {
                return;
            }

            var effect = view.Effects.OfType<IconTintColorEffect>().FirstOrDefault();
            if (color == default && effect != null)
            {
                view.Effects.Remove(effect);
            }
            else if (color != default && effect == null)
            {
                view.Effects.Add(new IconTintColorEffect());
            }
        }
    }
}
