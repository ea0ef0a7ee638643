using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Licensing
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditTraitScreenPage : ContentPage
    {
        /// <summary>
        /// No BindingContext is set here; the navigator supplies the EditTraitScreenViewModel.
        /// </summary>
        public EditTraitScreenPage()
        {
            InitializeComponent();
        }

        /// <summary>A kind's radio button, made once the kinds are known: checked if it is the field's kind.</summary>
        private void OnTypeNameAdded(object sender, ElementEventArgs e)
        {
            var radio = (RadioButton)e.Element;
            radio.IsChecked = Equals(radio.Value, RadioButtonGroup.GetSelectedValue((BindableObject)sender));
        }
    }
}
