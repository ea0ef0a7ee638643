using System;
using Galsanex.ViewModel.TraitDataValues;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex
{
    public partial class App
    {
        private Frame LoadCheckedFrameTemplate()
        {
            var frame = new Frame
            {
                Padding = new Thickness(0),
                BorderColor = Color.Transparent,
                HasShadow = false
            };

            var checkedState = new VisualState { Name = "Checked" };
            checkedState.Setters.Add(new Setter
            {
                Property = VisualElement.BackgroundColorProperty,
                Value = Resources["SecondaryColor"]
            });

            var uncheckedSetter = new Setter { Property = VisualElement.BackgroundColorProperty };
            var surfaceColor = new AppThemeBindingExtension
            {
                Light = Resources["LightSurfaceColor"],
                Dark = Resources["DarkSurfaceColor"]
            };
            uncheckedSetter.Value = ((IMarkupExtension<BindingBase>)surfaceColor).ProvideValue(new SetterValueTarget(uncheckedSetter));
            var uncheckedState = new VisualState { Name = "Unchecked" };
            uncheckedState.Setters.Add(uncheckedSetter);

            var checkedStates = new VisualStateGroup { Name = "CheckedStates" };
            checkedStates.States.Add(checkedState);
            checkedStates.States.Add(uncheckedState);

            var disabledState = new VisualState { Name = "Disabled" };
            disabledState.Setters.Add(new Setter
            {
                Property = VisualElement.OpacityProperty,
                Value = 0.24
            });
            var commonStates = new VisualStateGroup { Name = "CommonStates" };
            commonStates.States.Add(disabledState);

            VisualStateManager.SetVisualStateGroups(frame, new VisualStateGroupList { checkedStates, commonStates });
            frame.Content = new ContentPresenter();
            return frame;
        }

        private Label LoadDisplayValueTemplate()
        {
            var label = new Label();
            label.SetBinding(View.HorizontalOptionsProperty, new TemplateBinding(nameof(View.HorizontalOptions)));
            label.HorizontalTextAlignment = TextAlignment.Start;
            label.LineBreakMode = LineBreakMode.TailTruncation;
            label.MaxLines = 12;
            label.SetBinding(Label.TextProperty, nameof(ITraitDataDisplayValue.DisplayValue));
            return label;
        }

        private sealed class SetterValueTarget : IServiceProvider, IProvideValueTarget
        {
            public SetterValueTarget(Setter setter)
            {
                TargetObject = setter;
            }

            public object TargetObject { get; }

            public object TargetProperty => null;

            public object GetService(Type serviceType)
            {
                return serviceType == typeof(IProvideValueTarget) ? this : null;
            }
        }
    }
}
