/*
 * A ContentView holding a single "Import" button whose command is bound to this view's
 * ImportCommand property.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace Galsanex.Controls
{
    /// <summary>
    /// One import choice of the import-layer page: a button that runs ImportCommand.
    /// </summary>
    public class ImportLayerList : ContentView
    {
        public static readonly BindableProperty ImportCommandProperty = BindableProperty.Create(nameof(ImportCommand), typeof(ICommand), typeof(ImportLayerList));

        public ImportLayerList()
        {
            var button = new Button { Text = "Import" };
            // With this view as the binding source, the button follows ImportCommand whenever it
            // is set, including after construction.
            button.SetBinding(Button.CommandProperty, new Binding(nameof(ImportCommand), source: this));
            Content = button;
        }

        public ICommand ImportCommand
        {
            get => (ICommand)GetValue(ImportCommandProperty);
            set => SetValue(ImportCommandProperty, value);
        }
    }
}
