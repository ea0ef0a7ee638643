/*
 * A content view whose two-way Keyboard and MaxLength properties a containing input can bind to.
 * When its binding context becomes a trait list renderer, it may replace the keyboard based on the
 * trait's data and value types.
 */
using Galsanex.Storage.Model;
using Galsanex.ViewModel.TraitDataValues;
using Xamarin.Forms;

namespace Galsanex.Views.Controls
{
    public class TraitDataListInputControl : ContentView
    {
        public static readonly BindableProperty KeyboardProperty =
            BindableProperty.Create(nameof(Keyboard), typeof( Keyboard ), typeof( InputView ),
                Keyboard.Default, BindingMode.TwoWay, coerceValue: ( o, v ) => ( Keyboard ) v ?? Keyboard.Default );

        public static readonly BindableProperty MaxLengthProperty = BindableProperty.Create(nameof(MaxLength), typeof( int ), typeof( int ), int.MaxValue, BindingMode.TwoWay);

        public int MaxLength
        {
            set { SetValue( MaxLengthProperty, value ); }
            get { return ( int ) GetValue( MaxLengthProperty ); }
        }
        public Keyboard Keyboard
        {
            set { SetValue( KeyboardProperty, value ); }
            get { return ( Keyboard ) GetValue( KeyboardProperty ); }
        }

        /// <summary>
        /// Only string traits with numeric text values change the keyboard; every other binding
        /// context leaves the current Keyboard as it is.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            // The base call runs first, so the new context is fully applied before the keyboard is
            // changed.
            base.OnBindingContextChanged();

            if ( BindingContext is ITraitDataListRenderer vm && vm.Trait.DataType == DataType.String )
            {
                if ( vm.Trait.ValueType == (int)Galsanex.Storage.Model.TraitValueTypes.StringValueTypes.NumericText )
                {
                    // Keyboard.Create with KeyboardFlags.None gives a keyboard with
                    // capitalization, spellcheck and suggestions all turned off.
                    Keyboard           =  global::Xamarin.Forms.Keyboard.Create( global::Xamarin.Forms.KeyboardFlags.None );
                }
            }
        }
    }
}
