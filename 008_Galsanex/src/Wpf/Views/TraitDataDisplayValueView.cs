using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues;

namespace Galsanex.Wpf.Views;

/// <summary>
/// Shows the display text of a value: of the value itself, or of the editor of a record field.
/// </summary>
public class TraitDataDisplayValueView : ContentControl
{
    private readonly TextBlock _text = new() { TextTrimming = TextTrimming.CharacterEllipsis };

    public TraitDataDisplayValueView()
    {
        Content = _text;
        DataContextChanged += OnDataContextChanged;
    }

    public TraitDataViewContext ViewContext { get; set; }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        var path = e.NewValue is RecordValueEditor
            ? $"{nameof(RecordValueEditor.TraitData)}.{nameof(ITraitDataDisplayValue.DisplayValue)}"
            : nameof(ITraitDataDisplayValue.DisplayValue);
        _text.SetBinding(TextBlock.TextProperty, new Binding(path) { Mode = BindingMode.OneWay });
        // A record edit shows the whole value; lists keep one line.
        _text.TextWrapping = ViewContext == TraitDataViewContext.RecordEdit ? TextWrapping.Wrap : TextWrapping.NoWrap;
    }
}
