using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Galsanex.Wpf.Views;

/// <summary>
/// The input panel of the record editor: the input control of the selected field (PopUp) above the
/// previous/next/save buttons.
/// </summary>
public partial class TraitDataInputControl : UserControl
{
    public TraitDataInputControl()
    {
        InitializeComponent();
    }

    public DisplayMode DisplayMode { get; set; }

    /// <summary>
    /// A typed key that no control took: the selected field's text input gets the focus and the
    /// typed character.
    /// </summary>
    public Task HandleTraitDataInput(KeyEventArgs e)
    {
        if (FindTextBoxes(PopUp).FirstOrDefault(t => !t.IsReadOnly && t.IsVisible) is not { } textBox || !textBox.Focus())
        {
            return Task.CompletedTask;
        }

        if (ToText(e.Key) is { } text)
        {
            textBox.Text = text;
            textBox.CaretIndex = text.Length;
            e.Handled = true;
        }

        return Task.CompletedTask;
    }

    private static string? ToText(Key key) => key switch
    {
        >= Key.D0 and <= Key.D9 => ((char)('0' + (key - Key.D0))).ToString(),
        >= Key.NumPad0 and <= Key.NumPad9 => ((char)('0' + (key - Key.NumPad0))).ToString(),
        >= Key.A and <= Key.Z => ((char)((Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 'A' + (key - Key.A) : 'a' + (key - Key.A))).ToString(),
        Key.Subtract or Key.OemMinus => "-",
        Key.Decimal or Key.OemPeriod => ".",
        _ => null
    };

    private static System.Collections.Generic.IEnumerable<TextBox> FindTextBoxes(DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is TextBox textBox)
            {
                yield return textBox;
            }

            foreach (var descendant in FindTextBoxes(child))
            {
                yield return descendant;
            }
        }
    }
}
