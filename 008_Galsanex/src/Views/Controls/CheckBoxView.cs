using System.Windows.Input;
using Galsanex.Views.Behaviors;
using Xamarin.Forms;

namespace Galsanex.Views.Controls
{
    /// <summary>
    /// A check box with content beside it, drawn by its control template (Themes/CheckBoxView.xaml).
    /// IsChecked null is the indeterminate state: the template's indicator for the running platform
    /// shows it. With a Command set, a tap runs the command instead of toggling the box.
    /// </summary>
    public class CheckBoxView : ContentView
    {
        public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool?), typeof(CheckBoxView), false, BindingMode.TwoWay);

        public static readonly BindableProperty ColorProperty = BindableProperty.Create(nameof(Color), typeof(Color), typeof(CheckBoxView), Color.Default);

        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(CheckBoxView));

        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(CheckBoxView));

        public bool? IsChecked
        {
            get => (bool?)GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        public Color Color
        {
            get => (Color)GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }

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

        /// <summary>
        /// Joins the template's check box to IsChecked (through the indeterminate behaviour, so a null
        /// leaves the box unticked) and shows the indeterminate indicator of this platform.
        /// </summary>
        protected override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            if (GetTemplateChild("PART_Checkbox") is CheckBox checkBox)
            {
                // Attached first: the binding sets the behaviour's value, which it hands on to its check box at once.
                var behavior = new IndeterminateCheckboxBehavior();
                checkBox.Behaviors.Add(behavior);
                behavior.SetBinding(IndeterminateCheckboxBehavior.IsCheckedProperty, new Binding(nameof(IsChecked), BindingMode.TwoWay, source: this));
            }

            var indicatorName = Device.RuntimePlatform == Device.iOS ? "iOSIndeterminateIndicator" : "androidIndeterminateIndicator";
            if (GetTemplateChild(indicatorName) is View indicator)
            {
                indicator.IsVisible = true;
            }
        }
    }
}
