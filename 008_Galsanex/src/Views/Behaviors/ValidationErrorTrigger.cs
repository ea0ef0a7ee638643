/*
 * A visual state trigger that is active when Validation.HasErrors on Source equals HasError. A
 * pair of triggers set to true and false can therefore switch an element between invalid and valid
 * states. The trigger re-evaluates whenever any property of Source changes, and it moves its
 * PropertyChanged subscription when Source is replaced.
 */
using System.ComponentModel;
using Xamarin.Essentials;
using Xamarin.Forms;
namespace Galsanex.Views.Behaviors
{
    public sealed class ValidationErrorTrigger : StateTriggerBase
    {
        public static readonly BindableProperty ValueProperty =
            BindableProperty.Create("HasError",
                typeof(bool),
                typeof(ValidationErrorTrigger),
                null,
                BindingMode.OneWay,
                propertyChanged: (b, _, _) => { (b as ValidationErrorTrigger)?.Update(); });

        public static readonly BindableProperty SourceProperty =
            BindableProperty.Create(nameof(Source),
                typeof(BindableObject),
                typeof(ValidationErrorTrigger),
                null,
                BindingMode.OneWay,
                propertyChanged: (b, o, n) => { (b as ValidationErrorTrigger)?.UpdateSource(o, n); });

        public BindableObject Source
        {
            get => (BindableObject) GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        public bool HasError
        {
            get => (bool) GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        protected override void OnAttached()
        {
            base.OnAttached();
            Update();
        }

        private void Update()
        {
            // With no Source, the trigger is always inactive, whatever HasError is.
            if (Source == null)
            {
                SetActive(false);
                return;
            }

            // For example, with HasError false and a source without errors, both sides are false
            // and the trigger activates.
            var hasMatchingState = Validation.GetHasErrors(Source) == HasError;

            SetActive(hasMatchingState);
        }

        private void UpdateSource(object oldValue, object newValue)
        {
            if (oldValue is BindableObject oldObject)
            {
                oldObject.PropertyChanged -= WhenPropertyChanged;
            }

            if (newValue is BindableObject newObject)
            {
                newObject.PropertyChanged += WhenPropertyChanged;
            }

            Update();
        }

        private void WhenPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Re-evaluation runs on the main thread, inline when already there and posted
            // otherwise.
            if (MainThread.IsMainThread)
            {
                Update();

                return;
            }

            MainThread.BeginInvokeOnMainThread(Update);
        }
    }
}
