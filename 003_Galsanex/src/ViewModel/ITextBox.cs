/*
 * A text box view that can append text with an optional color or brush, scroll to the end, clear,
 * and reduce its content, by default to a count of 1.
 */
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;

namespace Galsanex.ViewModel;

public interface ITextBox : IView
{
    bool IsReadOnly { get; set; }

    bool AcceptsReturn { get; set; }

    int LineCount { get; }

    void AppendText(string text);

    void AppendText(string text, string color);

    void AppendText(string text, object brush);

    void ScrollToEnd();

    void Clear();

    void ReduceTo(int count = 1);
}
