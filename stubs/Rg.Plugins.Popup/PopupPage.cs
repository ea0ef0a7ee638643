// Stand-in for Rg.Plugins.Popup: a page shown above the others, with a background that can be clicked.
using System.Windows.Input;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Interfaces.Animations;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        public static readonly BindableProperty IsAnimationEnabledProperty =
            BindableProperty.Create(nameof(IsAnimationEnabled), typeof(bool), typeof(PopupPage), true);

        public static readonly BindableProperty AnimationProperty =
            BindableProperty.Create(nameof(Animation), typeof(IPopupAnimation), typeof(PopupPage), defaultValueCreator: _ => new FadeAnimation());

        public static readonly BindableProperty CloseWhenBackgroundIsClickedProperty =
            BindableProperty.Create(nameof(CloseWhenBackgroundIsClicked), typeof(bool), typeof(PopupPage), true);

        public static readonly BindableProperty BackgroundInputTransparentProperty =
            BindableProperty.Create(nameof(BackgroundInputTransparent), typeof(bool), typeof(PopupPage), false);

        public static readonly BindableProperty BackgroundClickedCommandProperty =
            BindableProperty.Create(nameof(BackgroundClickedCommand), typeof(ICommand), typeof(PopupPage));

        public static readonly BindableProperty BackgroundClickedCommandParameterProperty =
            BindableProperty.Create(nameof(BackgroundClickedCommandParameter), typeof(object), typeof(PopupPage));

        public PopupPage()
        {
            BackgroundColor = Color.FromHex("#80000000");
        }

        public event EventHandler BackgroundClicked;

        public bool IsAnimationEnabled
        {
            get => (bool)GetValue(IsAnimationEnabledProperty);
            set => SetValue(IsAnimationEnabledProperty, value);
        }

        public IPopupAnimation Animation
        {
            get => (IPopupAnimation)GetValue(AnimationProperty);
            set => SetValue(AnimationProperty, value);
        }

        public bool CloseWhenBackgroundIsClicked
        {
            get => (bool)GetValue(CloseWhenBackgroundIsClickedProperty);
            set => SetValue(CloseWhenBackgroundIsClickedProperty, value);
        }

        public bool BackgroundInputTransparent
        {
            get => (bool)GetValue(BackgroundInputTransparentProperty);
            set => SetValue(BackgroundInputTransparentProperty, value);
        }

        public ICommand BackgroundClickedCommand
        {
            get => (ICommand)GetValue(BackgroundClickedCommandProperty);
            set => SetValue(BackgroundClickedCommandProperty, value);
        }

        public object BackgroundClickedCommandParameter
        {
            get => GetValue(BackgroundClickedCommandParameterProperty);
            set => SetValue(BackgroundClickedCommandParameterProperty, value);
        }

        /// <summary>Whether a click on the background closes the popup.</summary>
        protected virtual bool OnBackgroundClicked() => CloseWhenBackgroundIsClicked;

        /// <summary>What the platform calls when the background is clicked.</summary>
        public async Task SendBackgroundClick()
        {
            BackgroundClicked?.Invoke(this, EventArgs.Empty);

            var command = BackgroundClickedCommand;
            if (command?.CanExecute(BackgroundClickedCommandParameter) == true)
            {
                command.Execute(BackgroundClickedCommandParameter);
            }

            if (OnBackgroundClicked() && PopupNavigation.Instance.PopupStack.Contains(this))
            {
                await PopupNavigation.Instance.RemovePageAsync(this).ConfigureAwait(false);
            }
        }

        internal void PreparingAnimation()
        {
            if (IsAnimationEnabled)
            {
                Animation?.Preparing(Content, this);
            }
        }

        internal void DisposingAnimation()
        {
            if (IsAnimationEnabled)
            {
                Animation?.Disposing(Content, this);
            }
        }

        /// <summary>
        /// Unlike the library's PopupPage, whose appearing and disappearing steps also call the
        /// OnAppearingAnimationBegin and OnAppearingAnimationEnd hooks and their Disappearing
        /// counterparts around the animation, this stub has no such hooks and only runs the
        /// animation itself.
        /// </summary>
        internal Task AppearingAnimation() =>
            IsAnimationEnabled && Animation != null ? Animation.Appearing(Content, this) : Task.CompletedTask;

        internal Task DisappearingAnimation() =>
            IsAnimationEnabled && Animation != null ? Animation.Disappearing(Content, this) : Task.CompletedTask;
    }
}
